namespace Ixrovik.Server.Security;

/// <summary>
/// What end a connection finds out, and whether it must reconnect from scratch.
/// </summary>
/// <param name="Status">What the receiver decided about the presented secret.</param>
/// <param name="Secret">The fresh secret, when <see cref="Status"/> is <see cref="CredentialRefreshStatus.Fresh"/>.</param>
/// <param name="Reason">Why the connection must end, when <see cref="Status"/> is <see cref="CredentialRefreshStatus.Broken"/>.</param>
public sealed record CredentialRefresh(
    CredentialRefreshStatus Status,
    string? Secret,
    string? Reason)
{
    /// <summary>Nothing to report.</summary>
    internal static CredentialRefresh NotActive { get; } =
        new(CredentialRefreshStatus.NotActive, null, null);

    /// <summary>The connection may keep going on <paramref name="secret"/>.</summary>
    internal static CredentialRefresh Fresh(string secret) =>
        new(CredentialRefreshStatus.Fresh, secret, null);

    /// <summary>The connection must end.</summary>
    internal static CredentialRefresh Broken(string reason) =>
        new(CredentialRefreshStatus.Broken, null, reason);
}
