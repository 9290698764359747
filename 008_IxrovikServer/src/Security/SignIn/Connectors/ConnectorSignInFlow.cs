using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Ixrovik.Server.Security.SignIn.Connectors;

/// <summary>
/// The <see cref="ICmsSignInFlow"/> over one connector sign-in target. The person the connector confirmed is
/// identified by user name and e-mail and is linked under the target's scope.
/// </summary>
internal sealed class ConnectorSignInFlow : ICmsSignInFlow
{
    private readonly IConnectorSignInTargets targets;
    private readonly ConnectorSignInTarget target;
    private readonly string user;
    private readonly string email;
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    /// <summary>
    /// The user and e-mail are the ones the connector confirmed; the flow does not re-check them.
    /// </summary>
    public ConnectorSignInFlow(IConnectorSignInTargets targets, ConnectorSignInTarget target,
        string user, string email, Microsoft.Extensions.Logging.ILogger logger)
    {
        this.targets = targets;
        this.target = target;
        this.user = user;
        this.email = email;
        this.logger = logger;
    }

    /// <summary>The session scheme, so we can tell OUR sessions apart from any other the authentication stack runs.</summary>
    internal static string SessionType(string provider) => "Ixrovik.Connector." + provider;

    /// <summary>The session scheme's provider, or null when the scheme is not one of ours.</summary>
    internal static string? ProviderOfSession(string authenticationType) =>
        authenticationType is not null && authenticationType.StartsWith(ConnectorSchemePrefix, StringComparison.Ordinal)
        && authenticationType.Length > ConnectorSchemePrefix.Length
            ? authenticationType[ConnectorSchemePrefix.Length..] : null;

    /// <summary>
    /// The prefix must equal what SessionType prepends; ProviderOfSession strips it, so
    /// "Ixrovik.Connector.x" yields "x" and the bare prefix yields null.
    /// </summary>
    private const string ConnectorSchemePrefix = "Ixrovik.Connector.";

    public string Provider => targets.Provider;

    public string CmsName => targets.CmsName;

    public string AuthenticationScheme => SessionType(targets.Provider);

    public bool LoginNeedsVault { get; } = true;

    public Task<CmsSignInAccount> IdentifyAsync(CancellationToken cancellationToken)
    {
        // Scope is non-null only on a resolved target, so this flow assumes it was built from one.
        string scope = target.Scope!;
        // The CMS identity key joins user and scope, so the same user name under two installations
        // gives two identities, e.g. "ann@s1" and "ann@s2".
        return Task.FromResult(new CmsSignInAccount(new CmsSignInIdentity(targets.Provider, user + "@" + scope, user, user, email), user, email, user));
    }

    public Task<CmsSignInScopes> VaultScopesAsync(CmsSignInPurpose purpose, string? leadMount, CancellationToken cancellationToken)
    {
        // A login is only taken through the lead sign-in mount.
        if (purpose == CmsSignInPurpose.Login && !string.Equals(leadMount, target.MountKey, StringComparison.Ordinal))
        {
            // Any other purpose skips this mount check and is scoped to the target directly.
            this.logger.LogWarning("A {Cms} login was refused: it did not come through the lead sign-in mount {Mount}.",
                this.CmsName, leadMount);
            return Task.FromResult(CmsSignInScopes.Refused(null));
        }

        // Non-login purposes still get exactly the target's one scope.
        return Task.FromResult(CmsSignInScopes.Of([target.Scope!]));
    }

    public Task<CmsAdministratorRole> AdministratorRoleAsync(string scope, CancellationToken cancellationToken)
        => Task.FromResult(CmsAdministratorRole.Unknown);

    public Task VaultAsync(ILinkedCmsTokenVault vault, Guid subjectId, string scope, CmsSignInAccount account,
        LinkedAccountOrigin origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(account);

        // The target's guard is re-checked inside the vault's own transaction, so the check and the link are one step.
        return vault.LinkGuardedAsync(subjectId, targets.Provider, targets.Guard(target), account.Secret, account.CmsUserId,
            account.CmsUserEmail, origin, cancellationToken);
    }
}
