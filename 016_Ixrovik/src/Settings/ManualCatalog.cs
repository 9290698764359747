namespace Ixrovik.Settings;

/// <summary>
/// The manual: <see cref="ManualSectionConfig"/> rows in presentation order, with a tree, lookup,
/// breadcrumb, related sections and search over them. Caches nothing beyond the rows it was given.
/// </summary>
public sealed class ManualCatalog
{
    /// <summary>
    /// The fixed cap on <see cref="ManualSectionView.RelatedSections"/>: siblings in tree order,
    /// except the viewed section itself.
    /// </summary>
    public const int RelatedSectionLimit = 5;

    private readonly List<ManualSectionConfig> _ordered;
    private readonly Dictionary<Guid, ManualSectionConfig> _byId;
    private readonly Dictionary<Guid, List<ManualSectionConfig>> _childrenByParent;
    private readonly Dictionary<Guid, int> _preorderIndex;
    private readonly List<ManualSectionConfig> _topLevel;

    /// <summary>
    /// Indexes the given rows, in document order. A duplicate id keeps its first row; a row whose
    /// parent is not among the rows is top level.
    /// </summary>
    public ManualCatalog(IEnumerable<ManualSectionConfig> sectionsInTreeOrder)
    {
        // A null sequence builds an empty catalog instead of throwing.
        _ordered = (sectionsInTreeOrder ?? Enumerable.Empty<ManualSectionConfig>()).ToList();
        _byId = new Dictionary<Guid, ManualSectionConfig>();
        _childrenByParent = new Dictionary<Guid, List<ManualSectionConfig>>();
        _preorderIndex = new Dictionary<Guid, int>();
        foreach (var section in _ordered)
        {
            // Every row must have an Id; a null one throws here. Only the first row of a duplicate
            // id is indexed.
            if (!_byId.ContainsKey(section.Id!.Value))
            {
                _byId[section.Id.Value] = section;
                // The index counts distinct ids, so the first row is 0, the next new id 1, and a
                // duplicate takes no number.
                _preorderIndex[section.Id.Value] = _preorderIndex.Count;
            }

            if (!_childrenByParent.TryGetValue(section.ParentId, out var siblings))
            {
                _childrenByParent[section.ParentId] = siblings = new List<ManualSectionConfig>();
            }

            // Every row is listed under its parent, duplicates included, so a duplicate id can
            // appear twice among siblings.
            siblings.Add(section);
        }

        // A row whose parent id is not among the rows is top level, whether the parent is empty or
        // missing.
        _topLevel = _ordered.Where(section => !_byId.ContainsKey(section.ParentId)).ToList();
    }

    /// <summary>Every section this catalog was built from, in the order the caller gave them.</summary>
    public IReadOnlyList<ManualSectionConfig> Sections => _ordered;

    public bool Contains(Guid id) => _byId.ContainsKey(id);

    public IReadOnlyList<ManualTocNode> GetToc() => _topLevel.Select(ToNode).ToList();

    /// <returns>Null when <paramref name="id"/> is not in this catalog.</returns>
    public ManualSectionView? GetSection(Guid id)
    {
        if (!_byId.TryGetValue(id, out var section))
        {
            return null;
        }

        return new ManualSectionView
        {
            Id = section.Id!.Value,
            Title = section.Title,
            Summary = section.Summary,
            Content = section.Content,
            UiSelectors = section.UiSelectors,
            SvgIcon = section.SvgIcon,

            // Everything else in the same parent, i.e. this node's siblings.
            RelatedSections = ChildrenOf(section.ParentId)
                .Where(sibling => sibling.Id!.Value != section.Id.Value)
                .Take(RelatedSectionLimit)
                .Select(ToLink)
                .ToList(),

            Subsections = ChildrenOf(section.Id.Value).Select(ToLink).ToList()
        };
    }

    /// <summary>
    /// The full ancestor path of <paramref name="id"/>, root first, <paramref name="id"/>'s own
    /// title excluded. Empty for a top-level section or an unknown id.
    /// </summary>
    public List<string> Breadcrumb(Guid id)
    {
        var path = new List<string>();
        if (!_byId.TryGetValue(id, out var section))
        {
            return path;
        }

        var parentId = section.ParentId;
        var safety = 0;
        // The counter stops after 64 ancestors, so a parent cycle cannot loop forever.
        while (_byId.TryGetValue(parentId, out var parent) && safety++ < 64)
        {
            // Inserting at the front puts the root first.
            path.Insert(0, TitleOf(parent));
            parentId = parent.ParentId;
        }

        return path;
    }

    /// <summary>Delegates to <see cref="ManualSearch"/>.</summary>
    public IReadOnlyList<ManualSearchHit> Search(string? query, int maxResults)
        => ManualSearch.Rank(this, query, maxResults);

    /// <summary>
    /// Document-order index of <paramref name="id"/>, <see cref="int.MaxValue"/> for an unknown id.
    /// </summary>
    internal int PreorderIndexOf(Guid id)
        => _preorderIndex.TryGetValue(id, out var index) ? index : int.MaxValue;

    private IEnumerable<ManualSectionConfig> ChildrenOf(Guid parentId)
        => _childrenByParent.TryGetValue(parentId, out var list) ? list : Enumerable.Empty<ManualSectionConfig>();

    private ManualTocNode ToNode(ManualSectionConfig section) => new()
    {
        Id = section.Id!.Value,
        Title = section.Title,
        Summary = section.Summary,
        SvgIcon = section.SvgIcon,
        HasContent = !string.IsNullOrWhiteSpace(section.Content),
        Children = ChildrenOf(section.Id.Value).Select(ToNode).ToList()
    };

    private static ManualLink ToLink(ManualSectionConfig section) => new()
    {
        Id = section.Id!.Value,
        Title = section.Title
    };

    /// <summary>
    /// <see cref="ManualSectionConfig.Title"/> when it is set, the section's name otherwise.
    /// </summary>
    internal static string TitleOf(ManualSectionConfig section)
        => !string.IsNullOrWhiteSpace(section.Title) ? section.Title! : section.Name!;
}
