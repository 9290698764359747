using System.Linq;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Ixrovik.Server.Security;
using Ixrovik.Server.Security.SignIn;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The one completion of an Umbraco sign-in (docs/UMBRACO.md · Anmeldung; the shared core in
/// <see cref="CmsSignInCompletion"/>): the signed-in Umbraco user becomes the flow's identity,
/// a login is admitted only for the lead sign-in mount's installation, and an Umbraco
/// administrator of the same installation is an administrator of the host. Exposed through
/// DI for the OAuth completion handler.
/// </summary>
internal sealed class UmbracoSignInCompletion
{
    private readonly UmbracoBackOfficeClient _client;
    private readonly ILogger<UmbracoSignInCompletion> _logger;
    private readonly UmbracoLinkEnds? _ends;
    private readonly IUmbracoSignInTargets? _targets;

    public UmbracoSignInCompletion(UmbracoBackOfficeClient client, ILogger<UmbracoSignInCompletion> logger,
        UmbracoLinkEnds? ends = null, IUmbracoSignInTargets? targets = null)
    {
        _client = client;
        _logger = logger;
        _ends = ends;
        _targets = targets;
    }

    /// <summary>The code on a refused sign-in's return URL — the neutral name of a login refusal.</summary>
    public const string FailedCode = "umbraco";

    /// <summary>Finishes the sign-in the provider answered with the given tokens.</summary>
    public Task<CmsSignInOutcome> CompleteAsync(CmsSignInCompletion completion, AuthenticationProperties properties,
        UmbracoSignInTarget target, UmbracoTokenSet tokens, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(completion);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(tokens);

        return completion.CompleteAsync(new Flow(this, target, tokens), properties, cancellationToken);
    }

    /// <summary>The flow's identity view of the exchange answer.</summary>
    internal static CmsSignInIdentity Identity(UmbracoSignedInUser user, UmbracoSignInTarget target)
    {
        var key = user.Key.ToString("D");
        // The display name falls back from name to email to user name, and finally to the key, so
        // it is never empty.
        var name = FirstText(user.Name, user.Email, user.UserName) ?? key;
        // The identity key is the user's GUID joined to the installation scope, so the same
        // Umbraco user on two installations gives two distinct identities, e.g. "3f2a…@site-a".
        return new CmsSignInIdentity(FailedCode, key + "@" + target.Scope,
            FirstText(user.Email, user.UserName) ?? name, name, FirstText(user.Email));
    }

    /// <summary>The first value with any non-whitespace text, trimmed.</summary>
    private static string? FirstText(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// One Umbraco site's side of the one sign-in: userinfo, its lead-scope check, its vault
    /// credential record and its own administrator role in Umbraco.
    /// </summary>
    private sealed class Flow : ICmsSignInFlow
    {
        private readonly UmbracoSignInCompletion _owner;
        private readonly UmbracoSignInTarget _target;
        private readonly UmbracoTokenSet _tokens;
        private UmbracoSignedInUser? _user;

        public Flow(UmbracoSignInCompletion owner, UmbracoSignInTarget target, UmbracoTokenSet tokens)
        {
            _owner = owner;
            _target = target;
            _tokens = tokens;
        }

        public string Provider => FailedCode;

        public string CmsName => "Umbraco";

        public string AuthenticationScheme => UmbracoSignInScheme.SchemeName;

        public bool LoginNeedsVault => true;

        public async Task<CmsSignInAccount?> IdentifyAsync(CancellationToken cancellationToken)
        {
            var user = await _owner._client.CurrentUserAsync(_target.Origin, _tokens.AccessToken, cancellationToken)
                .ConfigureAwait(false);
            if (user is null)
            {
                _owner._logger.LogWarning("Umbraco at {Origin} answered no user for the new access token.", _target.Origin);
                return null;
            }
            // The user is kept for AdministratorRoleAsync, which reads its administrator flag for
            // the flow's own scope.
            _user = user;
            return new CmsSignInAccount(Identity(user, _target), user.Key.ToString("D"),
                FirstText(user.Email, user.UserName), _tokens.Serialize());
        }

        public async Task<CmsSignInScopes> VaultScopesAsync(CmsSignInPurpose purpose, string? leadMount,
            CancellationToken cancellationToken)
        {
            // Account-free — the flow's own installation alone.
            if (purpose != CmsSignInPurpose.Login)
            {
                return CmsSignInScopes.Of([_target.Scope]);
            }

            // A login's one grant is the host's: an installation the lead mount does not
            // serve is refused. An unresolvable lead admits nothing.
            UmbracoSignInTarget? lead;
            string? reason;
            // Without a lead mount or a targets service there is nothing to compare against, so
            // the login is refused below.
            if (leadMount is null || _owner._targets is null)
            {
                lead = null;
                reason = "no lead sign-in mount";
            }
            else
            {
                (lead, reason) = await _owner._targets.ForLeadAsync(leadMount, cancellationToken).ConfigureAwait(false);
            }
            // A login is admitted only when the lead mount resolves and serves exactly this flow's
            // installation; ordinal comparison makes scopes case-sensitive.
            if (lead is null || !string.Equals(lead.Scope, _target.Scope, StringComparison.Ordinal))
            {
                _owner._logger.LogWarning(
                    "A login with Umbraco at {Origin} was refused: it is not the lead sign-in mount {Mount}'s installation ({Reason}).",
                    _target.Origin, leadMount, reason ?? "another installation");
                return CmsSignInScopes.Refused(null);
            }
            return CmsSignInScopes.Of([_target.Scope]);
        }

        public async Task<CmsAdministratorRole> AdministratorRoleAsync(string scope, CancellationToken cancellationToken)
        {
            if (scope == _target.Scope)
            {
                // Runs after IdentifyAsync; an unreported administrator flag, or a user never
                // identified, counts as viewer rather than refusal.
                return _user?.IsAdministrator switch
                {
                    true => CmsAdministratorRole.Held,
                    false => CmsAdministratorRole.NotHeld,
                    null => CmsAdministratorRole.Unknown,
                };
            }
            // A second grant's token cannot ask this site about a group; without the connected
            // set the optimistic viewer.
            if (_owner._targets is null)
            {
                return CmsAdministratorRole.Unknown;
            }
            var scopes = await _owner._targets.ConnectedInstallationsAsync(cancellationToken).ConfigureAwait(false);
            // A scope is refused only when the connected set is known and lacks it; an unknown set
            // leaves the viewer role.
            return scopes is not null && !scopes.Contains(scope)
                ? CmsAdministratorRole.NotHeld
                : CmsAdministratorRole.Unknown;
        }

        public async Task VaultAsync(ILinkedCmsTokenVault vault, Guid subjectId, string scope,
            CmsSignInAccount account, LinkedAccountOrigin origin, CancellationToken cancellationToken)
        {
            // The vault link is stored before the link ends hear of the change, so they see the
            // new credential.
            await vault.LinkAsync(subjectId, FailedCode, scope, account.Secret, account.CmsUserId,
                account.CmsUserEmail, origin, cancellationToken).ConfigureAwait(false);
            // docs/UMBRACO.md · Verbindung — a fresh sign-in tells the link ends that the
            // subject's link for this installation changed.
            if (_owner._ends is not null)
            {
                // Not cancellable, so a cancelled request cannot leave a stored link whose ends
                // were never told.
                await _owner._ends.ChangedAsync(scope, subjectId, CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
    }
}
