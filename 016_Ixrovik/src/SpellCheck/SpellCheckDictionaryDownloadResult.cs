/*
 * Immutable outcome of one dictionary download: either success with the names of the license files
 * fetched, or failure with an error message and an empty license list.
 */
namespace Ixrovik.SpellCheck;

public sealed class SpellCheckDictionaryDownloadResult
{
    private SpellCheckDictionaryDownloadResult(bool success, string? error, IReadOnlyList<string> licenseFiles)
    {
        Success = success;
        Error = error;
        LicenseFiles = licenseFiles;
    }

    public bool Success { get; }

    public string? Error { get; }

    public IReadOnlyList<string> LicenseFiles { get; }

    public static SpellCheckDictionaryDownloadResult Succeeded(IReadOnlyList<string> licenseFiles)
        => new(true, null, licenseFiles);

    public static SpellCheckDictionaryDownloadResult Failed(string error)
        => new(false, error, Array.Empty<string>());
}
