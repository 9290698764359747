using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Server.Security;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Users;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The access token source for one link between one verified person and one Umbraco login: the vaulted
/// token pair is served while it is fresh, refreshed through the rotating-credential refresher when it is due
/// or was rejected, and every way it cannot be served surfaces as a named refusal.
///
/// <para>A link that is missing, replaced, broken or temporarily unavailable is told apart, so the person
/// is pointed at the right repair for that mount and origin.</para>
/// </summary>
internal sealed class UmbracoLinkedPersonTokenSource : IUmbracoAccessTokenSource
{
    private readonly ILinkedCmsTokenSource _vault;
    private readonly IUmbracoLinkRecords _records;
    private readonly RotatingCredentialRefresher _refresher;
    private readonly UmbracoBackOfficeClient _client;
    private readonly UmbracoSignInTarget _target;
    private readonly ActingSubject _person;
    private readonly long _linkIncarnation;

    /// <summary>
    /// Why serving this origin's sign-in is refused right now, or null when it is not.
    /// </summary>
    private readonly Func<string?>? _servingRefusal;

    /// <summary>
    /// The access token a caller reported as rejected; while the vault still holds it, it is refreshed
    /// rather than served again.
    /// </summary>
    private string? _refusedAccessToken;

    /// <summary>Whether <see cref="Invalidate"/> has already spent this instance's one forced refresh.</summary>
    private bool _forcedOnce;

    public UmbracoLinkedPersonTokenSource(
        ILinkedCmsTokenSource vault,
        IUmbracoLinkRecords records,
        RotatingCredentialRefresher refresher,
        UmbracoBackOfficeClient client,
        UmbracoSignInTarget target,
        ActingSubject person,
        long linkIncarnation,
        Func<string?>? servingRefusal = null)
    {
        _servingRefusal = servingRefusal;
        _vault = vault ?? throw new ArgumentNullException(nameof(vault));
        _records = records ?? throw new ArgumentNullException(nameof(records));
        _refresher = refresher ?? throw new ArgumentNullException(nameof(refresher));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _person = person ?? throw new ArgumentNullException(nameof(person));
        // Only a People subject with a Guid id is accepted, which is what lets NotLinkedAsync
        // parse the id without a check.
        if (person.Kind != ActingSubjectKind.Person || !Guid.TryParse(person.SubjectId, out _))
        {
            throw new ArgumentException("A person's token source is one verified person's.", nameof(person));
        }
        _linkIncarnation = linkIncarnation;
    }

    public UmbracoCredentialKind Kind => UmbracoCredentialKind.Person;

    public async ValueTask<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        // A refusal to serve this origin's sign-in is named before the vault is asked.
        if (_servingRefusal?.Invoke() is { } serving)
        {
            // The serving refusal is checked on every read, so it can change between calls.
            throw Missing(serving);
        }
        var lookup = _vault.TryGetToken("umbraco", _target.Scope, _target.Scope, _person);
        // Too recently refused to retry: fail fast and name why, never a fake 401.
        if (lookup.Status == LinkedTokenStatus.Unavailable)
        {
            // A recent retryable failure is reported as unavailable and does not reach Umbraco
            // again.
            throw Missing(UmbracoPersonLinkRefusals.Unavailable(_target.Origin));
        }
        (long Secret, string Token)? stored = lookup.Status == LinkedTokenStatus.Linked
            && lookup.CredentialId is { } id && lookup.Token is { } token
            ? (id, token)
            : null;
        if (stored is null)
        {
            throw await NotLinkedAsync(cancellationToken).ConfigureAwait(false);
        }
        // A credential that is not this source's captured link: the link was replaced.
        if (stored.Value.Secret != _linkIncarnation)
        {
            // A different credential id means the vaulted link is not the one this source was
            // built for, so its token is not served.
            throw Replaced();
        }
        var tokens = UmbracoTokenSet.TryParse(stored.Value.Token)
            ?? throw Broken("The vaulted Umbraco sign-in cannot be read by this build; sign in to Umbraco again.");
        // A token this source was told to let go of is refreshed even before it is due.
        bool refused = _refusedAccessToken is not null && string.Equals(tokens.AccessToken, _refusedAccessToken, StringComparison.Ordinal);
        // A token the caller reported as rejected is refreshed even when not yet due; only a match
        // with the vaulted token counts, so one already rotated away is served.
        if (!refused && !tokens.IsDue(_client.Time.GetUtcNow()))
        {
            return tokens.AccessToken;
        }

        CredentialRefresh result;
        try
        {
            // The refresher is handed the vaulted credential id and secret, and the rotation works
            // from the vaulted text it passes in.
            result = await _refresher.RefreshAsync(stored.Value.Secret, stored.Value.Token,
                (vaulted, ct) => RotateAsync(vaulted, ct), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A transport failure or timeout is not an answer about the link: it surfaces as an upstream
            // fault, never as "not signed in".
            throw new UmbracoRefusedException(new UmbracoRefusal(
                UmbracoRefusalKind.Unreachable, UmbracoApi.Management, "POST",
                "/umbraco/management/api/v1/security/back-office/token", null, null,
                "Umbraco did not answer the refresh of the person's sign-in (" + ex.GetType().Name + ")."), ex);
        }

        switch (result.Status)
        {
            case CredentialRefreshStatus.Fresh:
                if (UmbracoTokenSet.TryParse(result.Secret!) is not { } rotated)
                {
                    throw Broken("The vaulted Umbraco sign-in cannot be read by this build; sign in to Umbraco again.");
                }
                // Clearing the rejected token means the rotated one is served normally next time;
                // the one forced refresh stays spent.
                _refusedAccessToken = null;
                return rotated.AccessToken;
            case CredentialRefreshStatus.Broken:
                throw Broken(result.Reason ?? "Umbraco refused the sign-in's token; sign in to Umbraco again.");
            default:
                // Any other status means the credential went away during the refresh, so the link
                // is looked up again to name why.
                throw await NotLinkedAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Notes that <paramref name="token"/> was rejected, so the next read refreshes instead of serving it.
    /// True only the first time for this instance: each instance gets one forced refresh.
    /// </summary>
    public bool Invalidate(string token)
    {
        // One forced refresh per instance keeps a token Umbraco keeps rejecting from driving a
        // refresh on every retry.
        if (_forcedOnce)
        {
            return false;
        }
        _forcedOnce = true;
        _refusedAccessToken = token;
        return true;
    }

    /// <summary>
    /// The rotation handed to the refresher: refreshes the vaulted pair at Umbraco and returns the
    /// replacement to be vaulted, or the refusal's reason.
    /// </summary>
    private async Task<CredentialRotation> RotateAsync(string vaulted, CancellationToken cancellationToken)
    {
        // An unreadable vaulted pair is refused rather than thrown, so the refresher records a
        // reason for it.
        UmbracoTokenSet? tokens = UmbracoTokenSet.TryParse(vaulted);
        if (tokens is null)
        {
            return CredentialRotation.Refused("The vaulted Umbraco sign-in cannot be read by this build; sign in to Umbraco again.");
        }
        UmbracoTokenAnswer answer = await _client.RefreshAsync(_target.Origin, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        if (answer.Tokens is { } fresh)
        {
            return CredentialRotation.Rotated(fresh.Serialize());
        }
        // The reason is chosen from the answer's status and error.
        return CredentialRotation.Refused(UmbracoSignInReasons.ForRefusedRefresh(
            answer.Status, answer.Error, tokens.IssuedAt, _client.Time.GetUtcNow(), _target.Oidc));
    }

    /// <summary>The most informative answer when the read yielded no token: a store that cannot be read is a
    /// transient fault named after Umbraco, a link with another incarnation was replaced, a link with a
    /// recorded broken reason is broken, and otherwise the person is not linked.</summary>
    private async Task<UmbracoRefusedException> NotLinkedAsync(CancellationToken cancellationToken)
    {
        // Safe to parse: the constructor only admits a Guid subject id.
        Guid subject = Guid.Parse(_person.SubjectId);
        LinkedCmsTokenRecord? link;
        try
        {
            link = await _records.ActiveLinkAsync(subject, _target.Scope, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Doubt about the store is a transient fault, named after Umbraco — not "connect this account", which is lost-link vocabulary.
            return Missing(UmbracoPersonLinkRefusals.Unavailable(_target.Origin));
        }
        // A link with another id takes precedence over a broken reason, because the replacement is
        // the repair already made.
        if (link is not null && link.Id != _linkIncarnation)
        {
            return Replaced();
        }
        string? brokenReason = link?.BrokenReason;
        return brokenReason is not null
            ? Broken(brokenReason)
            : Missing(UmbracoPersonLinkRefusals.For(UmbracoPersonLink.NotLinked, _person, _target.Origin, _target.MountKey));
    }

    /// <summary>The link this source was built for has been replaced by another one.</summary>
    private UmbracoRefusedException Replaced() =>
        Missing(UmbracoPersonLinkRefusals.Replaced(_person, _target.Origin, _target.MountKey));

    /// <summary>A connection that broke, named with the person, origin and mount.</summary>
    private UmbracoRefusedException Broken(string reason) => new(new UmbracoRefusal(
        UmbracoRefusalKind.LinkBroken, UmbracoApi.Delivery, "", "",
        Status: null, Detail: UmbracoPersonLinkRefusals.For(UmbracoPersonLink.Broken(reason), _person, _target.Origin, _target.MountKey)));

    /// <summary>The "not signed in" refusal carrying <paramref name="detail"/> as its diagnostic.</summary>
    private static UmbracoRefusedException Missing(string detail) => new(new UmbracoRefusal(
        UmbracoRefusalKind.LinkMissing, UmbracoApi.Delivery, "", "",
        Status: null, Detail: detail));
}
