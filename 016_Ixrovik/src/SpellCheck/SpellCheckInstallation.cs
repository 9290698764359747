/*
 * Immutable view of one installed dictionary folder and its parsed version.json. AffPath and
 * DicPath are fixed in the constructor by joining the folder with the file names recorded in the
 * manifest.
 */
namespace Ixrovik.SpellCheck;

// One on-disk installation of a single dictionary variant: the downloaded files
// plus its version.json.
public sealed class SpellCheckInstallation
{
    public SpellCheckInstallation(
        string dictionaryId,
        string installId,
        string directory,
        SpellCheckVersionManifest manifest)
    {
        DictionaryId = dictionaryId;
        InstallId = installId;
        Directory = directory;
        Manifest = manifest;
        AffPath = Path.Combine(directory, manifest.AffFile);
        DicPath = Path.Combine(directory, manifest.DicFile);
    }

    public string DictionaryId { get; }

    public string InstallId { get; }

    public string Directory { get; }

    public SpellCheckVersionManifest Manifest { get; }

    public string AffPath { get; }

    public string DicPath { get; }

    /// <summary>
    /// First recorded license file, or null when none was downloaded.
    /// </summary>
    public string LicenseFile => Manifest.LicenseFiles.FirstOrDefault();
}
