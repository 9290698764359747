namespace Ixrovik.Media;

/// <summary>
/// How a media URL asks for its picture: size bounds, an exact size, a thumbnail, a background colour, and
/// whether the URL carries the server's origin.
/// </summary>
public sealed class MediaUrlOptions
{
    public int? MaxWidth { get; set; }
    public int? MaxHeight { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool Thumbnail { get; set; }
    public string? BackgroundColor { get; set; }

    /// <summary>Whether the URL is absolute, starting with the request's origin.</summary>
    public bool IncludeServerUrl { get; set; }
    public bool ProtectUrl { get; set; }
}
