/*
 * Reports whether the thumbnail was made, with string ids, path and URL for the media item and the
 * rendering item.
 */
namespace Ixrovik.Models;

/// <summary>Response of <c>CreateComponentThumbnail</c>.</summary>
[PreserveNames]
public class CreateComponentThumbnailResponse
{
    public bool Success { get; set; }
    public string MediaItemId { get; set; }
    public string MediaItemPath { get; set; }
    public string ThumbnailUrl { get; set; }
    public string RenderingItemId { get; set; }
}
