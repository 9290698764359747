namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// What the connector authorises the caller to do with one coordinate (prd.md §5.3.4). The four essential
/// coordinate permissions (<c>C-view</c>/<c>C-edit</c>/<c>C-delete</c>/<c>C-publish</c>) are always present;
/// <c>create-pages</c> and <c>create-content</c> are surfaced only when the coordinate names a page.
/// </summary>
public sealed record CoordinateAccess(
    bool Read,
    bool Edit,
    bool Delete,
    bool Publish,
    bool? CreatePages = null,
    bool? CreateContent = null);
