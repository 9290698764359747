using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>How a Contentful listing continuation is paged.</summary>
internal enum ContentfulListingPaging
{
    /// <summary>
    /// Offset paging and cursor paging build their continuations differently.
    /// </summary>
    Offset,
    Cursor,
}

/// <summary>
/// Notes that accompany an unlinked hierarchy marker.
/// </summary>
internal static class ContentfulPlaceNotes
{
    /// <summary>
    /// Stored as plain text that explains why a hierarchy marker has no linked parent.
    /// </summary>
    internal const string ParentNotAvailable = "parent not available";
    internal const string ParentChainLoops = "parent links form a loop";
}
