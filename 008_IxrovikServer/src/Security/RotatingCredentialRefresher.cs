using System.Collections.Concurrent;
using Ixrovik.Users;

namespace Ixrovik.Server.Security;

/// <summary>
/// Refreshes a vaulted credential by rotation, once per instance per credential, and agrees on
/// its successor — the one rotation instead of N independent ones each minting its own secret and
/// racing its own write back into the vault.
/// <para>
/// Inside this process the in-flight table is the whole mechanism: every caller asking for a
/// credential already being refreshed joins that refresh. Across processes the vault honours a
/// replacement only against the version the credential was read under
/// (<see cref="ILinkedCmsTokenVault.ReplaceTokenAsync"/>). Two writers presenting the same version
/// result in one replacement; the other is told it lost and reads the winning value back. Secrets
/// are compared verbatim, never trimmed.
/// </para>
/// <para>
/// Every outcome here is a settled verdict — fresh, broken, or the row gone — and the callers
/// treat those as definitive. Any exception escaping this refresher is an unsettled fault, never a
/// verdict.
/// </para>
/// </summary>
public sealed class RotatingCredentialRefresher
{
    /// <summary>
    /// One pending task per credential id; an entry lives only while its refresh runs.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task<CredentialRefresh>> _inFlight = new();
    private readonly ILinkedCmsTokenVault _vault;
    private readonly ILinkedCmsTokenHealthSink _health;

    public RotatingCredentialRefresher(ILinkedCmsTokenVault vault, ILinkedCmsTokenHealthSink health)
    {
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _health = health ?? throw new ArgumentNullException(nameof(health));
    }

    /// <summary>
    /// Refreshes the named credential, or joins the refresh already running for it.
    /// <para>
    /// Returns one of three answers and nothing else. <see cref="CredentialRefresh.Fresh"/>
    /// carries a secret other than the one the caller presents — possibly another caller's rotation
    /// result, possibly a value that landed in the vault while this process was racing to spend a
    /// stale one. <see cref="CredentialRefresh.NotActive"/> and <see cref="CredentialRefresh.Broken"/>
    /// are verdicts: the row is absent or retired, or the rotation answered a settled refusal and
    /// the health sink recorded it. Any exception out of here — a vault failure, a thrown rotation — is
    /// an unsettled fault, not one of those verdicts.
    /// </para>
    /// <para>
    /// <paramref name="rotate"/> receives the secret it must rotate — the durable one, not the
    /// caller's. When another process wins the replacement, the vault is asked again afterwards and
    /// what is current is taken, so the secret a connection authenticates with is only ever the one
    /// the vault agreed.
    /// </para>
    /// </summary>
    public Task<CredentialRefresh> RefreshAsync(
        long credentialId,
        string seenSecret,
        Func<string, CancellationToken, Task<CredentialRotation>> rotate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seenSecret);
        ArgumentNullException.ThrowIfNull(rotate);

        while (true)
        {
            // Joiners await the shared task, and cancellation only stops their own wait, never the
            // refresh.
            if (_inFlight.TryGetValue(credentialId, out var joined))
            {
                return joined.WaitAsync(cancellationToken);
            }

            // Continuations run asynchronously so completing the answer does not run joiners' code
            // inside RunAsync.
            var answer = new TaskCompletionSource<CredentialRefresh>(TaskCreationOptions.RunContinuationsAsynchronously);

            // A lost TryAdd loops back to join the winner's task instead of starting a second
            // rotation.
            if (!_inFlight.TryAdd(credentialId, answer.Task))
            {
                // Another thread registered first; join it rather than rotating twice.
                continue;
            }

            // Started without awaiting; RunAsync catches every exception into the task, so none
            // goes unobserved.
            _ = RunAsync(credentialId, seenSecret, rotate, answer);

            return answer.Task.WaitAsync(cancellationToken);
        }
    }

    private async Task RunAsync(
        long credentialId,
        string seenSecret,
        Func<string, CancellationToken, Task<CredentialRotation>> rotate,
        TaskCompletionSource<CredentialRefresh> answer)
    {
        try
        {
            answer.SetResult(await RefreshNowAsync(credentialId, seenSecret, rotate).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            answer.SetException(ex);
        }
        finally
        {
            // Removes the entry only if it is still this task, so a newer refresh's entry for the
            // same id is never evicted.
            _inFlight.TryRemove(new KeyValuePair<long, Task<CredentialRefresh>>(credentialId, answer.Task));
        }
    }

    private async Task<CredentialRefresh> RefreshNowAsync(
        long credentialId,
        string seenSecret,
        Func<string, CancellationToken, Task<CredentialRotation>> rotate)
    {
        // CancellationToken.None throughout: the shared refresh finishes even if the first caller
        // cancels, since others may be waiting on it.
        var vaulted = await _vault.ReadCredentialAsync(credentialId, CancellationToken.None).ConfigureAwait(false);

        if (vaulted is null)
        {
            return CredentialRefresh.NotActive;
        }

        if (vaulted.BrokenReason is { } broken)
        {
            return CredentialRefresh.Broken(broken);
        }

        // Re-read before spending: another caller may have rotated this credential since the stale
        // token was observed. Spending again now would be needless rotation traffic.
        if (!string.Equals(vaulted.Secret, seenSecret, StringComparison.Ordinal))
        {
            // The vault already holds a different secret, so it is returned without rotating.
            return CredentialRefresh.Fresh(vaulted.Secret);
        }

        // The durable secret is rotated, not the caller's; a null rotation result is a fault, not
        // a verdict.
        var rotation = await rotate(vaulted.Secret, CancellationToken.None).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The credential rotation answered nothing.");

        if (rotation.Refusal is { } refusal)
        {
            // The refusal is recorded before answering Broken, so the verdict is always reflected
            // in the health sink.
            await _health.MarkBrokenAsync(credentialId, refusal, CancellationToken.None).ConfigureAwait(false);

            return CredentialRefresh.Broken(refusal);
        }

        // The replacement is conditional on the version read above; a concurrent writer makes this
        // one lose.
        var replacement = await _vault.ReplaceTokenAsync(credentialId, vaulted.Version, rotation.NewSecret, CancellationToken.None).ConfigureAwait(false);

        switch (replacement)
        {
            case TokenReplacement.Replaced:
                return CredentialRefresh.Fresh(rotation.NewSecret);

            case TokenReplacement.ReplacedBySomeoneElse:
                // Lost the race with another process holding a different rotation answer: what is in
                // the vault now is the agreed successor, and it is what must be presented.
                var current = await _vault.ReadCredentialAsync(credentialId, CancellationToken.None).ConfigureAwait(false);

                if (current is null)
                {
                    return CredentialRefresh.NotActive;
                }

                return current.BrokenReason is { } currentBroken
                    ? CredentialRefresh.Broken(currentBroken)
                    : CredentialRefresh.Fresh(current.Secret);

            default:
                // Any other answer means the old token cannot be replaced: the credential is not active.
                return CredentialRefresh.NotActive;
        }
    }
}
