namespace Ixrovik.Models;

/// <summary>
/// The default folder new images are placed in.
/// </summary>
[PreserveNames]
public class DefaultImageFolderResponse
{
    /// <summary>
    /// IsUserFolder marks a per-user folder.
    /// </summary>
    public string FolderId { get; set; }
    public string Path { get; set; }
    public bool IsUserFolder { get; set; }
    public string Placement { get; set; }
}
