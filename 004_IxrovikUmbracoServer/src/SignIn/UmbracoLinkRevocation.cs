using System.Net.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// Ends a subject's link with an Umbraco installation at the vault and, while its pair still gives one,
/// revokes the installation's tokens, so an end of the link by either side holds at both.
/// </summary>
/// <remarks>
/// Revoking the pair's refresh token refuses any further renewal, so the Umbraco session does not outlive
/// its last renewal. A pair that cannot be read, or an installation no mount serves, ends in the vault alone,
/// and the outcome names why the tokens were not revoked.
/// </remarks>
internal sealed class UmbracoLinkRevocation
{
    /// <summary>The detail of a link whose installation no mount serves.</summary>
    internal const string NoServingMount = "no mount serves the installation";

    private readonly IUmbracoLinkRecords records;
    private readonly ILinkedCmsTokenVault vault;
    private readonly UmbracoBackOfficeClient client;
    private readonly IUmbracoSignInTargets targets;
    private readonly ILogger<UmbracoLinkRevocation> logger;

    private readonly UmbracoLinkEnds? ends;

    public UmbracoLinkRevocation(
        IUmbracoLinkRecords records,
        ILinkedCmsTokenVault vault,
        UmbracoBackOfficeClient client,
        IUmbracoSignInTargets targets,
        ILogger<UmbracoLinkRevocation> logger,
        UmbracoLinkEnds? ends = null)
    {
        this.records = records;
        this.vault = vault;
        this.client = client;
        this.targets = targets;
        this.logger = logger;
        this.ends = ends;
    }

    /// <summary>Ends every active login link to an Umbraco installation that the subject carries, at the vault and at Umbraco.</summary>
    public async Task EndLoginLinksAsync(Guid subjectId, CancellationToken cancellationToken)
    {
        IReadOnlyList<LinkedCmsTokenRecord> links = await records.ActiveLinksAsync(subjectId, cancellationToken)
            .ConfigureAwait(false);
        foreach (LinkedCmsTokenRecord link in links)
        {
            if (link.Origin is LinkedAccountOrigin.SignIn)
            {
                await EndAsync(subjectId, link, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Ends one link at the vault and at Umbraco. The result is whether the grant ended in the vault and its
    /// tokens were revoked at Umbraco.
    /// </summary>
    public async Task<bool> EndAsync(Guid subjectId, LinkedCmsTokenRecord link, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(link);
        // The credential is read before unlinking, because once the row is inactive its pair may
        // no longer be readable.
        VaultedCredential? credential = await vault.ReadCredentialAsync(link.Id, cancellationToken).ConfigureAwait(false);
        bool unlinked = await records.UnlinkAsync(link, cancellationToken).ConfigureAwait(false);
        LinkEndOutcome outcome = await EndedInVaultAsync(
            subjectId,
            link.Scope,
            credential?.Secret,
            unlinked ? "revoked" : "already inactive").ConfigureAwait(false);
        // True only when this call made the row inactive and both tokens were confirmed revoked;
        // an already inactive row yields false even after revocation.
        return unlinked && outcome.Kind is LinkEndAtCms.EndedAtCms;
    }

    /// <summary>
    /// Tells the Umbraco kept states the subject's link has ended, and asks the installation to revoke its
    /// tokens while the pair still gives its address. The secret is the stored grant pair; the vault's rows
    /// are the caller's, so this never reads one.
    /// </summary>
    public async Task<LinkEndOutcome> EndedInVaultAsync(
        Guid subjectId,
        string scope,
        string? secret,
        string vaultState = "revoked")
    {
        // No secret means no origin lookup and no revocation; the vault end stands on its own.
        string? origin = secret is null ? null : await OriginOfAsync(scope).ConfigureAwait(false);
        bool revoked = origin is not null && await RevokeAtUmbracoAsync(origin, secret!).ConfigureAwait(false);
        if (ends is not null)
        {
            // The kept states are told even when revocation failed, and with no token so a
            // caller's cancellation cannot leave them stale.
            await ends.ChangedAsync(scope, subjectId, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }

        // Failure reasons are checked in order: unreadable pair, then no serving mount, then an
        // unconfirmed revocation.
        LinkEndOutcome outcome = revoked
            ? LinkEndOutcome.EndedAtCms
            : secret is null
                ? LinkEndOutcome.Failed("the pair could not be read")
                : origin is null
                    ? LinkEndOutcome.NotSent(NoServingMount)
                    : LinkEndOutcome.Failed("not confirmed");
        // An unreadable pair also logs as "not confirmed", since only the not-sent kind gets its
        // own text.
        string tokens = revoked
            ? "revoked"
            : outcome.Kind == LinkEndAtCms.NotSent
                ? $"not sent: {NoServingMount}"
                : "not confirmed";
        logger.LogInformation(
            "The Umbraco link of {SubjectId} for {Scope} ended (vault {Vault}, Umbraco tokens {Tokens}).",
            subjectId,
            scope,
            vaultState,
            tokens);
        return outcome;
    }

    private async Task<string?> OriginOfAsync(string scope)
    {
        try
        {
            return await targets.OriginOfAsync(scope).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(
                "The address of the Umbraco installation {Scope} could not be read ({Error}).",
                scope,
                exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Revokes the installation's refresh token and then its access token, the refresh token first.
    /// </summary>
    public async Task<bool> RevokeAtUmbracoAsync(string origin, string secret)
    {
        // An unparsable pair revokes nothing and reports false.
        UmbracoTokenSet? tokens = UmbracoTokenSet.TryParse(secret);
        if (tokens is null)
        {
            return false;
        }

        // The refresh token goes first so no renewal can mint a new access token; the access
        // revocation runs even if this one failed.
        bool refresh = await RevokeAsync(origin, tokens.RefreshToken, "refresh_token").ConfigureAwait(false);
        bool access = await RevokeAsync(origin, tokens.AccessToken, "access_token").ConfigureAwait(false);
        return refresh && access;
    }

    private async Task<bool> RevokeAsync(string origin, string token, string hint)
    {
        try
        {
            if (await client.RevokeAsync(origin, token, hint).ConfigureAwait(false))
            {
                return true;
            }

            logger.LogWarning("Umbraco at {Origin} did not confirm the revocation of a {Hint}.", origin, hint);
            return false;
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException
            or System.Threading.Tasks.TaskCanceledException)
        {
            logger.LogWarning(
                "Umbraco at {Origin} did not answer the revocation of a {Hint} ({Error}).",
                origin,
                hint,
                exception.GetType().Name);
            return false;
        }
    }
}
