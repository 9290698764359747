using Ixrovik.Umbraco.Protocol;

namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// A site a person can sign in to through a mount: the installation's origin, the scope naming it, the mount that led
/// there and the installation's OIDC status.
/// </summary>
internal sealed record UmbracoSignInTarget(string Origin, string Scope, string MountKey, IxrovikOidcStatus? Oidc);
