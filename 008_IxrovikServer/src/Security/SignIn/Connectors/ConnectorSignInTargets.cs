/*
 * Declares the connector side of sign-in, addressed by mount key. A redeemer, typed by a settings
 * class, returns the link mount serving a key, or null. That mount builds a sign-in page Uri for
 * an attempt string and redeems a code together with the same attempt. IConnectorSignInTargets
 * resolves a key to a target or null and yields a LinkScopeGuard for that target, the delegate the
 * vault's guarded calls accept.
 */
using Ixrovik.Server.ContentMounts.Settings;

namespace Ixrovik.Server.Security.SignIn.Connectors;

public interface IConnectorLinkRedeemer<TSettings> where TSettings : class
{
    Task<IConnectorLinkMount?> ServingAsync(
        string mountKey,
        CancellationToken cancellationToken);
}

public interface IConnectorLinkMount : IMountPersonLinkTarget
{
    Uri SignInPage(string attempt);

    Task<ConnectorLinkRedemption> RedeemAsync(
        string code,
        string attempt,
        CancellationToken cancellationToken);
}

internal interface IConnectorSignInTargets
{
    string Provider { get; }

    string CmsName { get; }

    Task<ConnectorSignInTarget?> ResolveAsync(
        string mountKey,
        CancellationToken cancellationToken);

    LinkScopeGuard Guard(
        ConnectorSignInTarget target);
}
