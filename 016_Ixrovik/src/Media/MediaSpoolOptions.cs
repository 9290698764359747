namespace Ixrovik.Media;

/// <summary>
/// Where and how an upload is held while its metadata is read: uploads up to <see cref="ThresholdBytes"/> stay
/// in memory, larger ones go to a file under <see cref="TempDirectory"/>, and none may exceed
/// <see cref="MaxUploadBytes"/>.
/// </summary>
public sealed class MediaSpoolOptions
{
    public long ThresholdBytes { get; set; } = 4L * 1024 * 1024;

    public long MaxUploadBytes { get; set; } = 100L * 1024 * 1024;

    public string TempDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Ixrovik", "MediaSpool");
}
