namespace Ixrovik.Licensing;

/// <summary>
/// Reads the CMS license owner displayed by the editor surface.
/// </summary>
public interface ICmsLicenseOwnerSource
{
    /// <summary>
    /// Returns the configured license owner, or an empty string when none is
    /// configured.
    /// </summary>
    string GetLicenseOwner();
}
