namespace Ixrovik.Server.RenderingHosts;

/// <summary>
/// What a fresh rendering head on a mount would take: the mount it serves, its mode, its site
/// bindings and its route prefix. Suggestions only; the save rules still apply.
/// </summary>
public sealed record RenderingHostMountDefaults(
    string MountKey,
    string Mode,
    IReadOnlyList<string> Sites,
    string Route);
