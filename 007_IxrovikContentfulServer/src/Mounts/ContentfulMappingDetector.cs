/*
 * Infers how Contentful content types map onto a page tree, and turns preview entries and content
 * types into tree nodes and summaries. DetectAsync scores Symbol fields to choose a slug field,
 * and every type carrying that field id becomes a page type. The page types then drive the choice
 * of parent field, sort field, block types and home types. Home candidates are confirmed through
 * the entryCount callback, which is awaited one type at a time. Tree reads the detected field
 * names back out of ContentfulOptions to build a flat list of nodes linked by parent id.
 */
using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful.Server.Mounts;

internal static class ContentfulMappingDetector
{
    /// <summary>
    /// A substring match of these hints in a field's id or name scores 3, an exact lowercased match
    /// in SlugNames scores 2, and an id of exactly "slug" scores 4; the names in SortNames must
    /// equal the lowercased field id.
    /// </summary>
    private static readonly string[] SlugHints = ["slug"];
    private static readonly string[] SlugNames = ["path", "url", "urlpath", "pagepath", "permalink"];
    private static readonly string[] SortNames = ["sortorder", "order", "position", "rank", "weight"];

    public static async Task<ContentfulContentMapping> DetectAsync(
        IReadOnlyList<CdaContentType> types,
        Func<string, Task<int?>> entryCount,
        string? spaceName = null)
    {
        ArgumentNullException.ThrowIfNull(types);
        var slugField = SlugField(types);
        // When no slug field is found this set is empty, so the parent and sort fields come back
        // null and PageBlocks returns null.
        var pageTypes = slugField is not null
            ? types
                .Where(type => type.Fields.Any(field => field.Id == slugField))
                .Select(type => type.Sys.Id)
                .ToHashSet(StringComparer.Ordinal)
            : [];
        // Every candidate has weight 1, so ties are settled by how many page types share the field
        // id and then by ordinal order of the id.
        var parentField = MostCommon(types
            .Where(type => pageTypes.Contains(type.Sys.Id))
            .SelectMany(type => type.Fields.Where(field => IsParentCandidate(field, pageTypes))
                .Select(field => (field.Id, 1))));
        // Collects the types that some link or block field restricts to non-page types, skipping a
        // type's links to itself; these types are kept out of the home candidates below.
        var slotted = types
            .SelectMany(type => type.Fields.Select(LinkedTypes).Where(allowed =>
                    allowed.Count > 0 && !allowed.Any(pageTypes.Contains))
                .SelectMany(allowed => allowed.Where(target => target != type.Sys.Id)))
            .ToHashSet(StringComparer.Ordinal);
        var pageBlocks = PageBlocks(types, pageTypes);
        var homeTypes = new List<string>();
        foreach (var type in types.Where(type =>
                     !pageTypes.Contains(type.Sys.Id)
                     && !slotted.Contains(type.Sys.Id)
                     && IsHomeCandidate(type, pageBlocks)))
        {
            // Only a count of exactly 1 admits the type; null or any other count leaves it out.
            if (await entryCount(type.Sys.Id).ConfigureAwait(false) == 1)
                homeTypes.Add(type.Sys.Id);
        }

        // Produces "typeId.fieldId" strings such as "home.featured" for single entry links on home
        // types that may only target page types; the parent field is left out.
        var singleSlots = types
            .Where(type => homeTypes.Contains(type.Sys.Id))
            .SelectMany(type => type.Fields
                .Where(field => !field.Disabled
                                && !field.Omitted
                                && field.Type == "Link"
                                && field.LinkType == "Entry"
                                && field.Id != parentField
                                && LinksOnlyPages(field, pageTypes))
                .Select(field => $"{type.Sys.Id}.{field.Id}"))
            .ToArray();
        var sortOrderField = MostCommon(types
            .Where(type => pageTypes.Contains(type.Sys.Id))
            .SelectMany(type => type.Fields.Where(IsSortCandidate)
                .Select(field => (field.Id, 1))));

        var tree = types
            .Where(type => pageTypes.Contains(type.Sys.Id) || homeTypes.Contains(type.Sys.Id))
            .ToArray();
        // Set only when every page and home type has a display field, and ordered by how many
        // types share it: three types using "title" and one using "name" give ["title", "name"].
        var nameFields = tree.Length > 0 && tree.All(type => !string.IsNullOrWhiteSpace(type.DisplayField))
            ? tree
                .GroupBy(type => type.DisplayField!, StringComparer.Ordinal)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => group.Key)
                .ToArray()
            : null;

        // An empty slot list becomes null, and a blank space name gives no root name.
        return new ContentfulContentMapping
        {
            SlugField = slugField,
            ParentField = parentField,
            HomeTypes = [.. homeTypes],
            NameFields = nameFields,
            SortOrderField = sortOrderField,
            RootName = string.IsNullOrWhiteSpace(spaceName) ? null : spaceName.Trim(),
            SingleSlots = singleSlots.Length == 0 ? null : singleSlots
        };
    }

    /// <summary>
    /// A parent is kept only when it is the id of another entry in this batch, so dangling or self
    /// links turn the node into a root. Nodes with no numeric sort value sort last through
    /// double.MaxValue, and ties are then ordered by name ignoring case.
    /// </summary>
    public static IReadOnlyList<ContentfulPreviewNode> Tree(
        IReadOnlyList<CdaContentType> types,
        IReadOnlyList<ContentfulPreviewEntry> entries,
        ContentfulOptions options)
    {
        // ToDictionary throws if two content types share an id.
        var byType = types.ToDictionary(type => type.Sys.Id, StringComparer.Ordinal);
        var pageIds = entries.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
        return entries
            .Select(entry =>
            {
                byType.TryGetValue(entry.ContentType, out var type);
                var slug = Text(entry, options.SlugField);
                var parent = LinkId(entry, options.ParentField);
                // The name falls back from the configured name fields to the type's display field,
                // then to the slug, then to the entry id.
                var name = options.NameFields.Select(field => Text(entry, field)).FirstOrDefault(value => value is not null)
                    ?? Text(entry, type?.DisplayField)
                    ?? slug
                    ?? entry.Id;
                return (new ContentfulPreviewNode(
                    entry.Id,
                    name,
                    entry.ContentType,
                    parent is not null && pageIds.Contains(parent) && parent != entry.Id ? parent : null,
                    slug),
                    Number(entry, options.SortOrderField));
            })
            .OrderBy(item => item.Item2 ?? double.MaxValue)
            .ThenBy(item => item.Item1.Name, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Item1)
            .ToArray();
    }

    /// <summary>
    /// Disabled and omitted fields are dropped, and each remaining field's type is flattened by
    /// FieldType.
    /// </summary>
    public static ContentfulTypeSummary Summary(CdaContentType type, int? entries) =>
        new(type.Sys.Id, type.Name, type.DisplayField, entries, type.Fields
            .Where(field => !field.Disabled && !field.Omitted)
            .Select(field => new ContentfulFieldSummary(field.Id, field.Name, FieldType(field)))
            .ToArray());

    /// <summary>
    /// Produces labels like "Link:Entry", "Array:Entry" or "Array:Symbol", and returns other types
    /// unchanged.
    /// </summary>
    private static string FieldType(CdaContentTypeField field) =>
        field.Type == "Link" ? $"Link:{field.LinkType}"
        : field.Type == "Array" ? $"Array:{field.Items?.LinkType ?? field.Items?.Type}"
        : field.Type;

    // Narrow heuristics over the CDA subset because editor appearance ids are absent here.
    private static string? SlugField(IReadOnlyList<CdaContentType> types) =>
        types
            .SelectMany(type => type.Fields.Where(IsSlugCandidate).Select(field => (field.Id, Score: SlugScore(field) + 2 * PageEvidence(type))))
            .GroupBy(candidate => candidate.Id, StringComparer.Ordinal)
            .OrderByDescending(group => group.Max(candidate => candidate.Score))
            .ThenByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key)
            .FirstOrDefault();

    /// <summary>
    /// The chosen slug field is the id whose best score, SlugScore plus twice PageEvidence, is
    /// highest; ties go to the id found on more types and then to ordinal order. For example, an id
    /// of "slug" with a unique validation on a type that has an SEO field scores 4 + 1 + 2 = 7.
    /// </summary>
    private static bool IsSlugCandidate(CdaContentTypeField field) => field.Type == "Symbol" && SlugScore(field) > 0;

    private static int SlugScore(CdaContentTypeField field)
    {
        var id = field.Id.ToLowerInvariant();
        var name = field.Name.ToLowerInvariant();
        var score = id == "slug" ? 4
            : SlugHints.Any(hint => id.Contains(hint) || name.Contains(hint)) ? 3
            : SlugNames.Contains(id) || SlugNames.Contains(name.Replace(" ", string.Empty)) ? 2
            : 0;
        // Validation bonuses apply only to fields that already matched a name rule.
        if (score == 0) return 0;
        if (field.Validations.Any(validation => validation.Constraints?.ContainsKey("unique") == true)) score++;
        // Each bonus adds at most 1 however many validations match.
        if (field.Validations.Any(validation => IsSlugPattern(validation.Regexp?.Pattern))) score++;
        return score;
    }

    /// <summary>
    /// The pattern counts when it contains "a-z" and has neither ':' nor '@'.
    /// </summary>
    private static bool IsSlugPattern(string? pattern) =>
        pattern?.Contains("a-z", StringComparison.Ordinal) == true
        && pattern.IndexOfAny([':', '@']) < 0;

    /// <summary>
    /// Scores 0 to 2: one point for any SEO-like field id and one for a link field that allows
    /// linking to the type itself.
    /// </summary>
    private static int PageEvidence(CdaContentType type) =>
        (type.Fields.Any(IsSeoField) ? 1 : 0)
        + (type.Fields.Any(field => field.Type == "Link" && LinkedTypes(field).Contains(type.Sys.Id)) ? 1 : 0);

    private static bool IsSeoField(CdaContentTypeField field)
    {
        var id = field.Id.ToLowerInvariant();
        return id.StartsWith("seo", StringComparison.Ordinal)
            || id.StartsWith("meta", StringComparison.Ordinal)
            || id == "pagetitle";
    }

    /// <summary>
    /// Links named "parent" qualify whatever they target; any other entry link qualifies only if it
    /// is restricted to page types.
    /// </summary>
    private static bool IsParentCandidate(CdaContentTypeField field, IReadOnlySet<string> pageTypes) =>
        field.Type == "Link" && field.LinkType == "Entry"
        && (field.Id.Contains("parent", StringComparison.OrdinalIgnoreCase)
            || field.Name.Contains("parent", StringComparison.OrdinalIgnoreCase)
            || LinksOnlyPages(field, pageTypes));

    /// <summary>
    /// An unrestricted link has no allowed types and so returns false here.
    /// </summary>
    private static bool LinksOnlyPages(CdaContentTypeField field, IReadOnlySet<string> pageTypes)
    {
        var allowed = LinkedTypes(field);
        return allowed.Count > 0 && allowed.All(pageTypes.Contains);
    }

    /// <summary>
    /// Reads linkContentType validations from the field itself for a single entry link, or from its
    /// items for an entry array; an empty result means the field is either unrestricted or not an
    /// entry link.
    /// </summary>
    private static IReadOnlyList<string> LinkedTypes(CdaContentTypeField field) =>
        (field.Type == "Link" && field.LinkType == "Entry"
            ? field.Validations
            : IsBlockList(field)
                ? field.Items!.Validations
                : [])
        .SelectMany(validation => validation.LinkContentType ?? [])
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    private static bool IsBlockList(CdaContentTypeField field) =>
        field.Type == "Array" && field.Items?.LinkType == "Entry";

    /// <summary>
    /// Returns the union of the types allowed in the page types' block lists. It returns null when
    /// there are no page types or when any block list is unrestricted, and ComposesPageBlocks reads
    /// null as allowing anything.
    /// </summary>
    private static IReadOnlySet<string>? PageBlocks(IReadOnlyList<CdaContentType> types, IReadOnlySet<string> pageTypes)
    {
        if (pageTypes.Count == 0) return null;
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in types.Where(type => pageTypes.Contains(type.Sys.Id)).SelectMany(type => type.Fields).Where(IsBlockList))
        {
            var allowed = LinkedTypes(field);
            // Returning early here discards types already collected, because one unrestricted list
            // means any type can be a block.
            if (allowed.Count == 0) return null;
            result.UnionWith(allowed);
        }

        return result;
    }

    private static bool IsHomeCandidate(CdaContentType type, IReadOnlySet<string>? pageBlocks)
    {
        var id = type.Sys.Id.ToLowerInvariant();
        var name = type.Name.ToLowerInvariant();
        // Name hints match anywhere in the id or name, but "page" counts only as a prefix of the
        // id; a type also qualifies by holding a block list that shares a type with the page
        // blocks.
        return id.Contains("landing") || id.Contains("home") || name.Contains("landing") || name.Contains("home")
            || id.StartsWith("page", StringComparison.Ordinal)
            || type.Fields.Any(field => IsBlockList(field) && ComposesPageBlocks(field, pageBlocks));
    }

    private static bool ComposesPageBlocks(CdaContentTypeField field, IReadOnlySet<string>? pageBlocks)
    {
        var allowed = LinkedTypes(field);
        // An unrestricted block list is treated as composing page blocks.
        return pageBlocks is null || allowed.Count == 0 || allowed.Any(pageBlocks.Contains);
    }

    private static bool IsSortCandidate(CdaContentTypeField field) =>
        field.Type is "Integer" or "Number" && SortNames.Contains(field.Id.ToLowerInvariant());

    /// <summary>
    /// Returns null for no candidates; otherwise the most frequent value wins, then the highest
    /// weight, then ordinal order.
    /// </summary>
    private static string? MostCommon(IEnumerable<(string Value, int Weight)> candidates) =>
        candidates
            .GroupBy(candidate => candidate.Value, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Max(candidate => candidate.Weight))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key)
            .FirstOrDefault();

    private static string? Text(ContentfulPreviewEntry entry, string? field)
    {
        // Missing, non-string or blank values give null, which lets the name fallback chain in
        // Tree move on to the next source.
        if (field is null || !entry.Fields.TryGetValue(field, out var value)
            || value.ValueKind != System.Text.Json.JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
            return null;
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// Only JSON numbers are read, so a numeric string yields null and the entry sorts last.
    /// </summary>
    private static double? Number(ContentfulPreviewEntry entry, string? field) =>
        field is not null && entry.Fields.TryGetValue(field, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static string? LinkId(ContentfulPreviewEntry entry, string? field)
    {
        // Expects a link object shaped like {"sys": {"id": "..."}}, and any other shape yields
        // null.
        if (field is null || !entry.Fields.TryGetValue(field, out var value)
            || value.ValueKind != System.Text.Json.JsonValueKind.Object
            || !value.TryGetProperty("sys", out var sys)
            || !sys.TryGetProperty("id", out var id)
            || id.ValueKind != System.Text.Json.JsonValueKind.String)
            return null;
        return id.GetString();
    }
}
