/*
 * Builds the component slots of a page by walking the page and every placed component
 * breadth-first, reading the areas each template's schema declares. Each area is located through
 * its slash-separated path of mgnl:area child nodes, and its mgnl:component children are
 * collected. Each found component is queued with its own template, so nested areas are found too,
 * down to MaxDepth levels. Slots can then be looked up by key, or by the uuid of a component they
 * hold.
 */
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The page's areas as declared by the templates, walked breadth-first from the page,
/// keyed by area name with the uuid of the node holding the area appended.
/// </summary>
internal sealed class MagnoliaPageSlots
{
    public const string NoComponentType = "noComponent";
    public const string SingleType = "single";
    public const int MaxDepth = 8;

    private readonly List<Slot> _slots = new();

    private MagnoliaPageSlots()
    {
    }

    public IReadOnlyList<Slot> Slots => _slots;

    public Slot? Find(string key) => _slots.FirstOrDefault(slot => string.Equals(slot.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Scans slots in list order and returns the first slot holding the uuid, with the component's
    /// position in it, or null when no slot holds it.
    /// </summary>
    public (Slot Slot, int Index)? SlotOf(string uuid)
    {
        foreach (var slot in _slots)
        {
            var index = slot.IndexOf(uuid);
            if (index >= 0)
            {
                return (slot, index);
            }
        }

        return null;
    }

    /// <summary>
    /// The owner is the node directly holding the area, so area "main" under owner "ab12" gives
    /// "main_AB12".
    /// </summary>
    public static string KeyOf(string areaName, string ownerUuid) => areaName + "_" + ownerUuid.ToUpperInvariant();

    public static MagnoliaPageSlots Of(MagnoliaItemTree tree, MagnoliaSchema schema)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(schema);
        var result = new MagnoliaPageSlots();
        // Indexes records by parent uuid, case-insensitively, so each child lookup below is a
        // dictionary hit; records without a parent are left out.
        var children = tree.Owned.Where(record => record.Parent is not null)
            .GroupBy(record => record.Parent!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<NodeRecord>)group.ToList(), StringComparer.OrdinalIgnoreCase);

        var pending = new Queue<(string InstanceUuid, string Template, string? Owner, int Depth)>();
        pending.Enqueue((tree.Page.Address.Uuid, tree.Page.Record.Template, null, 0));
        while (pending.Count > 0)
        {
            var (instanceUuid, template, ownerUuid, depth) = pending.Dequeue();
            // A template the schema doesn't know contributes no areas.
            foreach (var schemaArea in schema.Template(template)?.Areas ?? Array.Empty<SchemaArea>())
            {
                if (string.IsNullOrWhiteSpace(schemaArea.Name))
                {
                    continue;
                }

                var segments = schemaArea.Name.Split('/');
                // Names such as "a//b" or "a/" have an empty segment and are skipped without a
                // slot.
                if (segments.Any(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                var parent = instanceUuid;
                // Every segment but the last must name an mgnl:area child of the previous node;
                // one missing link drops the whole area.
                foreach (var segment in segments[..^1])
                {
                    parent = NodeNamed(parent, segment)?.Uuid;
                    if (parent is null)
                    {
                        break;
                    }
                }

                if (parent is null)
                {
                    continue;
                }

                var node = NodeNamed(parent, segments[^1]);
                // A declared area with no node yet still yields a slot, with a null AreaUuid and
                // no components.
                var components = node is null ? Array.Empty<NodeRecord>() : Children(node.Uuid).Where(child => child.PrimaryType == "mgnl:component").ToArray();
                result._slots.Add(new Slot(KeyOf(segments[^1], parent), schemaArea.Name, instanceUuid, ownerUuid, node?.Uuid, schemaArea, components));
                // The page is depth 0, so components are queued down to depth 7 and their areas
                // are read, but components found there are not queued.
                if (depth + 1 < MaxDepth)
                {
                    foreach (var component in components)
                    {
                        pending.Enqueue((component.Uuid, component.Template, InstanceKeyOf(component.Uuid), depth + 1));
                    }
                }
            }
        }

        return result;

        IReadOnlyList<NodeRecord> Children(string uuid)
            => children.TryGetValue(uuid, out var list) ? list : Array.Empty<NodeRecord>();

        NodeRecord? NodeNamed(string parent, string name)
            => Children(parent).FirstOrDefault(child => child.PrimaryType == "mgnl:area" && string.Equals(child.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Parsable guids become lowercase hyphenated "D" form whatever their input casing; anything
    /// else is just lowercased.
    /// </summary>
    public static string InstanceKeyOf(string uuid)
        => Guid.TryParse(uuid, out var parsed) ? parsed.ToString("D") : uuid.ToLowerInvariant();

    public sealed record Slot(
        string Key,
        string AreaName,
        string OwnerUuid,
        string? OwnerInstanceKey,
        string? AreaUuid,
        SchemaArea Definition,
        IReadOnlyList<NodeRecord> Components)
    {
        /// <summary>
        /// False for noComponent areas, which take no components.
        /// </summary>
        public bool PlacesComponents => !string.Equals(Definition.Type, NoComponentType, StringComparison.Ordinal);

        /// <summary>
        /// "single" areas hold 1; otherwise a positive MaxComponents is the limit, and zero,
        /// negative or missing gives null.
        /// </summary>
        public int? Capacity => string.Equals(Definition.Type, SingleType, StringComparison.Ordinal)
            ? 1
            : Definition.MaxComponents is > 0 ? Definition.MaxComponents : null;

        /// <summary>
        /// A noComponent area offers nothing even if its definition lists available types.
        /// </summary>
        public IReadOnlyList<string> Offers => PlacesComponents ? Definition.Available ?? Array.Empty<string>() : Array.Empty<string>();

        public CompositionArea Area => new(OwnerUuid, AreaName);

        /// <summary>
        /// Matches uuids case-insensitively and returns -1 when the uuid is absent.
        /// </summary>
        public int IndexOf(string uuid)
        {
            for (var i = 0; i < Components.Count; i++)
            {
                if (string.Equals(Components[i].Uuid, uuid, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
