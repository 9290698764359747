namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>
/// The words one CMS speaks of its installations in, for the refusals of the shared installation
/// binding rule (<see cref="MountInstallationBinding"/>).
/// </summary>
/// <param name="Cms">The CMS name, e.g. "Magnolia".</param>
/// <param name="Targets">What a mount reaches, e.g. "Magnolia author".</param>
/// <param name="MountNoun">What one mount connects, e.g. "author".</param>
/// <param name="MissingConnectorDetail">Why no installation answered at an address.</param>
/// <param name="MissingConnectorAction">What to do about it.</param>
/// <param name="BoundConnectorDetail">How an address that states its installation is described.</param>
public sealed record MountInstallationTexts(
    string Cms,
    string Targets,
    string MountNoun,
    string MissingConnectorDetail,
    string MissingConnectorAction,
    string BoundConnectorDetail);
