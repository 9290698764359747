using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Mounts;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>
/// One TYPO3 installation as the server mounts it: its mount identity, display name, connector
/// connection and the installation it is bound to.
/// </summary>
/// <param name="Bound">The installation this mount's rows are bound to, or null while none is recorded.</param>
internal sealed record Typo3MountSettings(
    MountIdentity Mount,
    string Name,
    Typo3ConnectionSettings Connection,
    Guid? Bound);
