/*
 * Declares the per-provider contract for CMS sign-in. A flow identifies the account and picks
 * vault scopes for a purpose, with an optional lead mount. It asks whether the account holds the
 * CMS administrator role in a scope and stores the credential through an ILinkedCmsTokenVault
 * passed in by the caller. ICmsSignInScheme repeats the provider, CMS name and authentication
 * scheme, and adds the administrator role name and a mapping from error code to message.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Http;

namespace Ixrovik.Server.Security.SignIn;

public interface ICmsSignInFlow
{
    string Provider { get; }

    string CmsName { get; }

    string AuthenticationScheme { get; }

    bool LoginNeedsVault { get; }

    Task<CmsSignInAccount> IdentifyAsync(
        CancellationToken cancellationToken);

    Task<CmsSignInScopes> VaultScopesAsync(
        CmsSignInPurpose purpose,
        string? leadMount,
        CancellationToken cancellationToken);

    Task<CmsAdministratorRole> AdministratorRoleAsync(
        string scope,
        CancellationToken cancellationToken);

    /// <summary>
    /// The vault is supplied per call rather than held by the flow, and the origin is forwarded so
    /// the stored link records how it was made.
    /// </summary>
    Task VaultAsync(
        ILinkedCmsTokenVault vault,
        Guid subjectId,
        string scope,
        CmsSignInAccount account,
        LinkedAccountOrigin origin,
        CancellationToken cancellationToken);
}

public interface ICmsSignInScheme
{
    string Provider { get; }

    string CmsName { get; }

    string AuthenticationScheme { get; }

    string AdministratorRoleName { get; }

    string FailureMessage(string errorCode);
}

/// <summary>
/// Link is zero, so an unset purpose reads as Link rather than Login.
/// </summary>
public enum CmsSignInPurpose
{
    Link = 0,
    Login = 1,
}

/// <summary>
/// Unknown is zero, so an unset value reads as Unknown rather than NotHeld.
/// </summary>
public enum CmsAdministratorRole
{
    Unknown = 0,
    Held = 1,
    NotHeld = 2,
}
