using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The part fields the item exposes: one slot per edited part field on the page and on every component, with nested composites and list entries
/// flattened into their own slots.
/// </summary>
internal static class MagnoliaPartSlots
{
    internal sealed record Slot(string Key, MagnoliaStructuredField Field, string OwnerInstanceKey, IReadOnlyList<Placement> Parts)
    {
        public NodeRecord? List { get; init; }
        public string Holder { get; init; } = "";
        public IReadOnlyList<string> Missing { get; init; } = [];
        public NodeRecord? Fallback { get; init; }
        public IReadOnlyList<NodeRecord> FallbackEntries { get; init; } = [];
        public IReadOnlyList<NodeRecord> Children { get; init; } = [];
        public bool IsList => Field.IsMulti;
    }

    internal sealed record Placement(Guid Id, string InstanceKey, string NativeId, MagnoliaStructuredField Field, int Index, NodeRecord? Node = null);

    public static string EntryKeyOf(MagnoliaStructuredField field)
        => MagnoliaComposition.ComponentKeyOf(field.PartTypeKey);

    public static string CopyTypeKeyOf(MagnoliaStructuredField field)
        => "ixrovik:copy-from-fallback:" + field.PartTypeKey;

    public static string CopyKeyOf(MagnoliaStructuredField field)
        => MagnoliaComposition.ComponentKeyOf(CopyTypeKeyOf(field));

    /// <summary>
    /// The native ids a page's parts resolve to across every locale the schema declares: list entries as node addresses, single parts as part addresses.
    /// </summary>
    public static (IReadOnlyList<NodeAddress> List, IReadOnlyList<PartAddress> Single) PartsOf(
        MagnoliaItemTree tree, MagnoliaSchema schema, MagnoliaTypeCatalog types)
    {
        ArgumentNullException.ThrowIfNull(tree);
        // Sets remove duplicates, because the same part can resolve in several locales.
        var lists = new HashSet<NodeAddress>();
        var singles = new HashSet<PartAddress>();
        //the shared part fields the item declares are locale-scoped, so resolve each locale's values - a locale's edited choice can name a part the default locale didn't.
        foreach (var locale in schema.Locales)
            foreach (var slot in Of(tree, schema, types, locale, address => address.UuidValue, address => MagnoliaItemIds.Part(address)))
                foreach (var part in slot.Parts)
                    if (slot.Field.IsMulti && NodeAddress.TryParse(part.NativeId, out var entry))
                        lists.Add(entry);
                    else if (PartAddress.TryParse(part.NativeId, out var single))
                        singles.Add(single);
        return (lists.ToArray(), singles.ToArray());
    }

    public static IReadOnlyList<Slot> Of(
        MagnoliaItemTree tree, MagnoliaSchema schema, MagnoliaTypeCatalog types, string locale,
        Func<NodeAddress, Guid?> entryId, Func<PartAddress, Guid?> partId)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(types);
        var slots = new List<Slot>();
        var workspace = tree.Page.Workspace;
        var children = ChildrenOf(tree);
        // A null default locale means no default-locale fallback applies.
        var defaultLocale = string.Equals(locale, schema.DefaultLocale, StringComparison.OrdinalIgnoreCase) ? null : schema.DefaultLocale;

        //the page's own part fields first, then each component's, keyed by the component's instance key.
        AndThen(tree.Page.Address.Uuid, tree.Page.Record.Template, null);
        foreach (var component in tree.Owned.Where(record => record.PrimaryType == "mgnl:component"))
            AndThen(component.Uuid, component.Template, MagnoliaPageSlots.InstanceKeyOf(component.Uuid));
        return slots;

        NodeRecord? Child(string? parent, string name)
            => parent is null ? null : children.GetValueOrDefault(parent)?.FirstOrDefault(child => child.Name == name);
        //one slot per edited field under the holder node; composites and list entries recurse into their nested fields.
        void Entries(
            IReadOnlyList<MagnoliaStructuredField> fields, NodeAddress anchor,
            string prefix, string? holder, string existing, IReadOnlyList<string> missing,
            (NodeRecord Entry, string Id)? fallback, string? instanceKey, string ownerKey)
        {
            foreach (var field in fields.Where(field => field.IsEdited))
            {
                var fieldNode = field.NodeNameIn(schema, locale);
                var node = Child(holder, fieldNode);
                // The owner key is upper-cased, so the same field under two owners gets distinct
                // slot keys. For example, "title" under owner "ab12" becomes "title_AB12".
                var key = $"{field.Name}_{ownerKey.ToUpperInvariant()}";
                // Missing accumulates the node names from the first absent holder downward, so a
                // caller can create the whole path; it resets to empty as soon as a node exists.
                var holderMissing = node is null ? missing.Append(fieldNode).ToArray() : [];
                // When the node is absent, Holder stays the nearest existing ancestor's uuid
                // rather than becoming empty.
                var holderId = node?.Uuid ?? existing;
                //a per-locale field this locale lacks but the default node name carries: adopt that node as the fallback.
                var ownFallback = fallback;
                // A per-locale field whose localized node is absent adopts the node under the
                // default-locale name; defaultLocale is null when this locale is the default, so
                // the default locale never falls back to itself.
                if (field.NodePerLocale && node is null && defaultLocale is not null && holder is not null
                    && Child(holder, field.NodeName) is { } defaultChild)
                {
                    ownFallback = (defaultChild, defaultChild.Uuid);
                }
                else if (ownFallback is { Id.Length: > 0 } inherited)
                {
                    //otherwise follow the inherited fallback one level down to the field's own node.
                    ownFallback = (inherited.Entry, Child(inherited.Id, field.NodeName)?.Uuid);
                }
                if (field.IsComposite)
                {
                    var childPrefix = prefix.Length == 0 ? field.Name : $"{prefix}/{field.Name}";
                    // A composite whose address cannot be built or has no part id still gets a
                    // slot with no placements, so the field remains listed even though nothing
                    // nested is walked.
                    if (PartAddress.Of(anchor, childPrefix) is not { } childAddress || partId(childAddress) is not { } childId)
                    {
                        slots.Add(new(key, field, instanceKey, [])
                        {
                            Holder = holderId,
                            Missing = holderMissing,
                        });
                        continue;
                    }
                    var placement = new Placement(childId, childId.ToString("D"), childAddress.ToString(), field, 0);
                    slots.Add(new(key, field, instanceKey, [placement])
                    {
                        Holder = holderId,
                        Missing = holderMissing,
                    });
                    // Nested fields inherit the fallback only when this composite's own node is
                    // missing; once a real node exists, its children are read from it and no
                    // fallback applies.
                    Entries(field.Nested, anchor, childPrefix, node?.Uuid, holderId, holderMissing, node is null ? ownFallback : null, placement.InstanceKey, placement.InstanceKey);
                }
                else
                {
                    var placements = new List<Placement>();
                    var entries = node is null ? [] : children.GetValueOrDefault(node.Uuid) ?? [];
                    foreach (var entry in entries)
                    {
                        // Only children whose names the field accepts as entries become
                        // placements, and only when entryId yields an id; Index counts the
                        // accepted entries, so skipped children leave no gaps.
                        if (field.IsEntryName(entry.Name) && NodeAddress.TryParse($"{workspace}:{entry.Uuid}", out var entryAddress)
                            && entryId(entryAddress) is { } id)
                            placements.Add(new(id, MagnoliaPageSlots.InstanceKeyOf(entry.Uuid), entryAddress.ToString(), field, placements.Count, entry));
                    }
                    //a missing list node reads its entries from the adopted fallback node instead.
                    var fallbackEntries = node is null && ownFallback is { Id.Length: > 0 } adopted
                        ? (children.GetValueOrDefault(adopted.Id) ?? []).Where(entry => field.IsEntryName(entry.Name)).ToArray()
                        : [];
                    slots.Add(new(key, field, instanceKey, placements)
                    {
                        List = node,
                        Holder = node is null ? existing : holder ?? existing,
                        Missing = holderMissing,
                        Children = entries,
                        Fallback = node is null ? ownFallback?.Entry : null,
                        FallbackEntries = fallbackEntries,
                    });
                    foreach (var placement in placements)
                    {
                        if (NodeAddress.TryParse(placement.NativeId, out var child))
                            Entries(field.Nested, child, "", child.Uuid, child.Uuid, [], null, placement.InstanceKey, placement.InstanceKey);
                    }
                }
            }
        }
        //a page or component's part fields, resolved from its template's type.
        void AndThen(string uuid, string template, string? instanceKey)
        {
            if (types.Find(template) is not { } info || NodeAddress.TryParse($"{workspace}:{uuid}", out var anchor) is false)
                return;
            // The page passes a null instance key, so its slots are keyed by the anchor uuid while
            // their OwnerInstanceKey stays null.
            Entries(info.PartFields, anchor, "", uuid, uuid, [], null, instanceKey, instanceKey ?? anchor.Uuid);
        }
    }

    private static Dictionary<string, List<NodeRecord>> ChildrenOf(MagnoliaItemTree tree)
    {
        // Parent lookups ignore case, matching Child, which looks up parents here. Children keep
        // the order of tree.Owned, and that order sets the placement indexes.
        var children = new Dictionary<string, List<NodeRecord>>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in tree.Owned.Where(record => record.Parent is not null))
        {
            if (!children.TryGetValue(record.Parent, out var siblings))
                children[record.Parent] = siblings = new List<NodeRecord>();
            siblings.Add(record);
        }
        return children;
    }
}
