namespace Ixrovik.Contentful.Contracts;

using Ixrovik.Content.Contracts;

/// <summary>
///     One browse root of the space: the item, its identity, its type and its root kind. <see cref="BrowseShape" />
///     is the root-page shape (Items by default); <see cref="CanQuery" /> flags whether the store can answer a query.
/// </summary>
public sealed record ContentfulPilotRoot(
    Guid ItemId,
    string Name,
    string TypeKey,
    string TypeName,
    ContentBrowseRootKind Kind,
    string? Place = null,
    bool HasChildren = false,
    ContentBrowseRootShape BrowseShape = ContentBrowseRootShape.Hierarchy,
    bool CanQuery = false)
{
}
