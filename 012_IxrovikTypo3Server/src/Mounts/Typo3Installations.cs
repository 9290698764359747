using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Typo3.Server.Mounts;

/// <summary>
/// The binding rule the TYPO3 settings read stored rows under.
/// </summary>
internal static class Typo3Installations
{
    /// <summary>
    /// The words the shared binding rule speaks of TYPO3 installations in.
    /// </summary>
    public static MountInstallationTexts Texts { get; } = new(
        Cms: "TYPO3",
        Targets: "TYPO3 site",
        MountNoun: "site",
        MissingConnectorDetail: "no Ixrovik connector answers there",
        MissingConnectorAction: "Install the Ixrovik connector extension there",
        BoundConnectorDetail: "with the Ixrovik connector installed");

    /// <summary>Reads the stored spelling of the installation a mount belongs to; null when none is stored.</summary>
    /// <exception cref="InvalidOperationException">A spelling is stored but names no readable installation.</exception>
    public static Guid? BoundOf(string? spelling, string mountKey)
    {
        var binding = MountInstallationBinding.Parse(spelling, mountKey, Texts);
        if (binding is null)
        {
            return null;
        }

        // A stored spelling without an installation is a fault, not unbound: reading it as unbound
        // would let a later save bind the row to another installation.
        return binding.Installation
            ?? throw new InvalidOperationException($"The installation TYPO3 mount '{mountKey}' belongs to is not readable.");
    }
}
