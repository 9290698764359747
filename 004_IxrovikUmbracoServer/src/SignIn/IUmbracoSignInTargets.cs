namespace Ixrovik.Umbraco.Server.SignIn;

/// <summary>
/// The sites a person can sign in to through this host's Umbraco mounts, found by mount key,
/// by a flow's origin and scope, or by scope alone.
/// </summary>
internal interface IUmbracoSignInTargets
{
    /// <summary>
    /// The scopes of the installations with a connected administrator; <c>null</c> when they
    /// could not be read.
    /// </summary>
    Task<IReadOnlySet<string>?> ConnectedInstallationsAsync(CancellationToken cancellationToken);

    /// <summary>The target behind a mount key, or <c>null</c> with the reason it is refused.</summary>
    UmbracoSignInTarget? ForMount(string mountKey, out string? refusal);

    /// <summary>The target behind a mount key once every mount's claim is known, or the refusal.</summary>
    Task<(UmbracoSignInTarget? Target, string? Refusal)> ForLeadAsync(string mountKey, CancellationToken cancellationToken);

    /// <summary>The served target a sign-in flow names by its origin and scope, or <c>null</c>.</summary>
    Task<UmbracoSignInTarget?> ForFlowAsync(string origin, string scope, CancellationToken cancellationToken);

    /// <summary>The origin of the served installation a scope names, or <c>null</c>.</summary>
    Task<string?> OriginOfAsync(string scope, CancellationToken cancellationToken = default);

    /// <summary>Whether a mount key names a mount this host serves settings for.</summary>
    bool Serves(string mountKey);
}
