using Sitecore.Data.Items;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Search;

namespace Ixrovik.AiSearch;

/// <summary>
/// Resolves which pages are affected by an embedding-relevant item change.
/// If the changed item is itself a page content item, returns it directly.
/// If the changed item is a datasource, walks the configured component tree
/// and queries the datasource framework database for pages that reference it.
/// </summary>
public interface IEmbeddingAffectedPagesResolver
{
    /// <summary>
    /// Resolves the page content item IDs affected by the given item change.
    /// Returns an empty list if no pages are affected.
    /// </summary>
    IReadOnlyList<Guid> ResolveAffectedPageIds(Item item);
}
