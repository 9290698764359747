#nullable enable

using Ixrovik.Server.ContentMounts.Storage;

namespace Ixrovik.Magnolia.Server.Mounts;

/// <summary>
/// The binding rule the Magnolia settings read stored rows under and gate
/// edits by.
/// </summary>
internal static class MagnoliaInstallations
{
    /// <summary>
    /// The words the shared binding rule speaks of Magnolia installations in.
    /// </summary>
    public static MountInstallationTexts Texts { get; } = new(
        Cms: "Magnolia",
        Targets: "Magnolia author",
        MountNoun: "author",
        MissingConnectorDetail: "no Ixrovik connector answers there",
        MissingConnectorAction: "Install the Ixrovik connector there",
        BoundConnectorDetail: "with the Ixrovik connector installed");

    /// <summary>Reads the stored spelling of the installation a mount belongs to; null when none is stored.</summary>
    public static Guid? BoundOf(string? spelling, string mountKey)
    { var p = MountInstallationBinding.Parse(spelling, mountKey, Texts);
      // Nothing stored means unbound; a stored spelling that parses but carries no installation is
      // a fault, not unbound.
      if (p is null) return null; if (p.Installation is { } b) return b;
      // Throwing here stops the row being read as unbound, which would let a later save bind it to
      // another installation.
      throw new System.InvalidOperationException($"The installation Magnolia mount '{mountKey}' belongs to is not readable."); }

    /// <summary>Decides a Magnolia save under the shared binding rule.</summary>
    public static (Guid? Bound, string? ProblemPath) Decide(
        Guid? bound, Guid stated, Uri address, string mountKey)
    { var p = MountInstallationBinding.Decide(bound is { } b ? MountInstallationBinding.Of(b, address) : null,
        stated, address, null, mountKey, Texts); return (p.Binding?.Installation, p.ProblemPath); }
}
