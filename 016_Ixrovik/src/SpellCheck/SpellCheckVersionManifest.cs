/*
 * Stores per-installation metadata as JSON in the installation folder using Newtonsoft.Json. Read
 * gives null when the file is absent or unreadable, and Write replaces the file through a
 * temporary copy.
 */
using Newtonsoft.Json;

namespace Ixrovik.SpellCheck;

// version.json: per-installation metadata written next to the dictionary files.
[PreserveNames]
public sealed class SpellCheckVersionManifest
{
    public const string FileName = "version.json";

    public string Id { get; set; } = String.Empty;

    public string InstallId { get; set; } = String.Empty;

    /// <summary>
    /// These two have no default, so they stay null when absent from the JSON.
    /// </summary>
    public string SourceBaseUrl { get; set; }

    public string SourceRef { get; set; }

    public string AffFile { get; set; } = String.Empty;

    public string DicFile { get; set; } = String.Empty;

    public string[] LicenseFiles { get; set; } = Array.Empty<string>();

    public DateTime? DownloadedUtc { get; set; }

    public static SpellCheckVersionManifest Read(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            // A missing file returns null rather than throwing, so callers must check for it.
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<SpellCheckVersionManifest>(File.ReadAllText(path));
        }
        catch
        {
            // A corrupt or partial manifest is treated the same as a missing one.
            return null;
        }
    }

    public static void Write(string directory, SpellCheckVersionManifest manifest)
    {
        var path = Path.Combine(directory, FileName);
        // The random suffix keeps concurrent writers apart, and the delete-then-move leaves a
        // reader seeing the old file, no file, or the complete new one, never a half-written file.
        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tempPath, JsonConvert.SerializeObject(manifest, Formatting.Indented));
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(tempPath, path);
    }
}
