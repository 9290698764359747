#nullable disable
namespace Ixrovik.Models;

/// <summary>One source image submitted with an image-generation job.</summary>
[PreserveNames]
public class SourceImageData
{
    /// <summary>
    /// Base64 image bytes with their MIME type in ContentType.
    /// </summary>
    public string Base64 { get; set; }
    public string ContentType { get; set; }
}
