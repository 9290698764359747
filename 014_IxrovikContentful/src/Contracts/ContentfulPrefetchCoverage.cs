namespace Ixrovik.Contentful.Contracts;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
///     The shared prefetch-coverage implementation over an <see cref="IContentfulPilotEntries" /> seam.
/// </summary>
public static class ContentfulPrefetchCoverage
{
    /// <summary>
    /// The number of link hops expanded past the targets; level 0 is the targets themselves, so
    /// with 3 the walk reaches links of links of links, and the entries found at level 3 get
    /// ancestors but no further links.
    /// </summary>
    public const int LinkLevels = 3;

    /// <summary>The bound on the number of ancestor hops walked per entry.</summary>
    public const int MaxAncestors = 32;

    /// <summary>
    ///     The synchronous coverage, wrapped in a completed task.
    /// </summary>
    public static Task<IReadOnlyCollection<Guid>> FromSeamAsync(
        IContentfulPilotEntries entries,
        IReadOnlyCollection<ContentfulPrefetchTarget> targets,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult<IReadOnlyCollection<Guid>>(Covered(entries, targets));
    }

    /// <summary>
    ///     The identities a complete prefetch covers: each held target and its ancestor chain, then the outgoing
    ///     link targets level by level up to <see cref="LinkLevels" />, each with its own ancestor chain. Links of
    ///     the last level are not expanded.
    /// </summary>
    public static IReadOnlyCollection<Guid> Covered(
        IContentfulPilotEntries entries,
        IReadOnlyCollection<ContentfulPrefetchTarget> targets)
    {
        // Both arguments are required; null targets inside the collection are tolerated and
        // filtered out below.
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(targets);

        HashSet<Guid> held = [];
        // Null targets and the empty Guid are dropped, so they never reach Find or the result.
        List<ContentfulPrefetchTarget> usable = targets
            .Where(target => target is not null && target.ItemId != Guid.Empty)
            .ToList();
        // Duplicate identities in the request are collapsed so the first level does each lookup
        // once.
        List<Guid> frontier = usable.Select(target => target.ItemId).Distinct().ToList();

        // Targets requested only as item-only are not expanded through their links.
        HashSet<Guid> presence = usable.Where(target => target.ItemOnly).Select(target => target.ItemId)
            .Except(usable.Where(target => !target.ItemOnly).Select(target => target.ItemId)).ToHashSet();

        // Expansion levels 0..LinkLevels: consume a level's frontier, collect the next.
        for (int level = 0; level <= LinkLevels && frontier.Count > 0; level++)
        {
            List<Guid> edges = [];

            foreach (Guid id in frontier)
            {
                // The held set doubles as the visited set; an id already added as an ancestor or
                // earlier link is skipped here and so never has its links expanded.
                if (!held.Add(id))
                {
                    continue;
                }

                // An unheld id stays in the result even when Find misses, because it was added to
                // held just above.
                ContentfulPilotEntry? entry = entries.Find(id);

                if (entry is null)
                {
                    continue;
                }

                // Ancestors are added without being expanded through their own links; only
                // frontier entries contribute edges.
                HoldChain(entries, entry, held);

                // The last level only holds entries and their chains, which bounds the walk at
                // LinkLevels hops.
                if (level == LinkLevels)
                {
                    continue;
                }

                // Item-only targets hold themselves and their parent chain only.
                if (level == 0 && presence.Contains(id))
                {
                    continue;
                }

                IReadOnlyList<ContentfulLinkRow>? links = entries.LinksFrom(id);

                if (links is not null)
                {
                    // Targets already held are filtered out now, and the Distinct below removes
                    // duplicates between sources at the same level.
                    edges.AddRange(
                        links.Where(link => link.TargetItemId != Guid.Empty && !held.Contains(link.TargetItemId))
                            .Select(link => link.TargetItemId));
                }
            }

            frontier = edges.Distinct().ToList();
        }

        return held;
    }

    /// <summary>
    ///     Every Entry or Asset link in the fields document, rich-text nodes included — link objects are
    ///     {sys: {type: "Link", id, linkType}}. Duplicate targets keep their first occurrence; links of another
    ///     type are skipped.
    /// </summary>
    public static IReadOnlyList<ContentfulPrefetchTarget> LinkTargetsOf(JsonNode? fields)
    {
        List<ContentfulPrefetchTarget> targets = [];

        if (fields is null)
        {
            return targets;
        }

        HashSet<Guid> seen = [];
        Stack<JsonNode> pending = new();
        pending.Push(fields);

        while (pending.Count > 0)
        {
            JsonNode value = pending.Pop();

            if (value is JsonObject obj)
            {
                // Any object whose sys is a well-formed Link is taken as a reference and not
                // descended into, so its siblings under that object are skipped.
                JsonObject? sys = obj["sys"] as JsonObject;

                // A link reference: the identity is derived from the native id by link type.
                if (sys?["type"]?.GetValueKind() == JsonValueKind.String
                    && string.Equals((string?)sys["type"], "Link", StringComparison.Ordinal)
                    && sys["id"]?.GetValueKind() == JsonValueKind.String
                    && (string?)sys["id"] is { Length: > 0 } native)
                {
                    string? linkType = sys["linkType"]?.GetValueKind() == JsonValueKind.String
                        ? (string?)sys["linkType"]
                        : null;

                    // Only Asset and Entry links map to an identity; any other linkType yields the
                    // empty Guid and is dropped.
                    Guid contentfulId = string.Equals(linkType, "Asset", StringComparison.Ordinal)
                        ? ContentfulIds.Asset(native)
                        : string.Equals(linkType, "Entry", StringComparison.Ordinal)
                            ? ContentfulIds.Entry(native)
                            : Guid.Empty;

                    // The native id is recorded with the first occurrence only, so later
                    // duplicates add nothing.
                    if (contentfulId != Guid.Empty && seen.Add(contentfulId))
                    {
                        targets.Add(new ContentfulPrefetchTarget(contentfulId, native));
                    }

                    continue;
                }

                // Object members are pushed in order, so the stack pops them last-first; only
                // array order is kept, not member order.
                foreach (KeyValuePair<string, JsonNode?> pair in obj)
                {
                    if (pair.Value is JsonNode child)
                    {
                        pending.Push(child);
                    }
                }
            }
            else if (value is JsonArray array)
            {
                // Arrays are pushed in reverse so the pop order follows the array order, keeping
                // first-occurrence semantics for rich-text content.
                for (int index = array.Count - 1; index >= 0; index--)
                {
                    if (array[index] is JsonNode child)
                    {
                        pending.Push(child);
                    }
                }
            }
        }

        return targets;
    }

    /// <summary>
    ///     Holds the entry's parent chain: each parent id is added to <paramref name="held" /> and looked up in turn,
    ///     stopping at a missing parent, a cycle, or after <see cref="MaxAncestors" /> hops.
    /// </summary>
    private static void HoldChain(
        IContentfulPilotEntries entries,
        ContentfulPilotEntry entry,
        HashSet<Guid> held)
    {
        // The starting entry is seeded as visited so a parent chain that loops back to it stops
        // instead of re-adding it.
        HashSet<Guid> visited = [entry.ItemId];
        ContentfulPilotEntry current = entry;

        for (int hop = 0; hop < MaxAncestors && current.ParentId is Guid parentId; hop++)
        {
            // A repeated parent means a cycle; the walk ends without following it further.
            if (!visited.Add(parentId))
            {
                return;
            }

            // The parent is held before lookup, so a parent missing from the store is still
            // reported as covered.
            held.Add(parentId);

            ContentfulPilotEntry? parent = entries.Find(parentId);

            if (parent is null)
            {
                return;
            }

            // With 32 hops, a chain longer than that holds only its nearest 32 ancestors.
            current = parent;
        }
    }
}
