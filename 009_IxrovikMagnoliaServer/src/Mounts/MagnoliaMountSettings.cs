using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// One Magnolia author instance as the server mounts it: its mount identity, display name,
/// connector connection, public address and the installation it is bound to.
/// </summary>
/// <param name="PublicBaseUri">Where a browser reaches the site's assets, or null to keep the connection's address.</param>
/// <param name="Bound">The installation this mount's rows are bound to, or null while none is recorded.</param>
internal sealed record MagnoliaMountSettings(
    MountIdentity Mount,
    string Name,
    MagnoliaConnectionSettings Connection,
    Uri? PublicBaseUri,
    Guid? Bound);
