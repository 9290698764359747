using System.Globalization;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// One structured field of a form, turned into an editable tree: its leaves (the parts of
/// one value, each keeping its place in the property name) and its entries (one child item
/// per value, Magnolia's multiField). A composite that opens the tree is the root; every
/// other structured field is a composite inside an entry, recursively. A field Ixrovik
/// cannot edit faithfully yet (a switchable, a composite stored on the item itself) keeps a
/// <see cref="Reason"/> instead of parts.
/// </summary>
internal sealed class MagnoliaStructuredField
{
    /// <summary>
    /// A switchable field is not edited as parts.
    /// </summary>
    internal const string SwitchableReason =
        "This Magnolia switchable field (a choice between forms) is not edited in Ixrovik yet; "
        + "it is shown read-only. Edit it in Magnolia.";

    /// <summary>
    /// A composite whose parts Magnolia keeps on the item itself.
    /// </summary>
    internal const string OnItemReason =
        "This Magnolia composite keeps its parts on the item itself, which Ixrovik does not edit "
        + "yet; it is shown read-only. Edit it in Magnolia.";

    internal const string StorageUnknownReason =
        "Ixrovik cannot tell how this Magnolia field keeps its parts (a field definition or an "
        + "item provider it does not know); it is shown read-only. Edit it in Magnolia.";

    internal const string EntriesUnknownReason =
        "This Magnolia multi field's entries are not composites Ixrovik reads; it is shown "
        + "read-only. Edit it in Magnolia.";

    internal const string LocalizedInsideReason =
        "This sub-field is localized inside a structured field, which Ixrovik does not edit yet; "
        + "it is shown read-only. Edit it in Magnolia.";

    internal const string UploadInsideReason =
        "An upload inside a structured field is not edited in Ixrovik yet; it is shown read-only. "
        + "Edit it in Magnolia.";

    /// <summary>
    /// The highest index an entry name (base + index) is given.
    /// </summary>
    public const int MaxEntryIndex = 999;

    private readonly List<MagnoliaFieldDefinition> _leaves = [];
    private readonly List<MagnoliaStructuredField> _nested = [];

    private MagnoliaStructuredField(
        string formId,
        SchemaField wire,
        MagnoliaStructuredField? parent,
        int order)
    {
        FormId = formId;
        Path = wire.Path;
        // A path without '/' gives LastIndexOf -1, so the whole path becomes the name.
        Name = wire.Path[(wire.Path.LastIndexOf('/') + 1)..];
        Structure = wire.Structure!;
        OwnLocalized = wire.I18n;
        StoredIn = wire.StoredIn;
        // With no configured node name, the field's node is named after the field itself.
        NodeName = string.IsNullOrWhiteSpace(wire.NodeName) ? Name : wire.NodeName!;
        EntryBase = string.IsNullOrWhiteSpace(wire.EntryBase) ? null : wire.EntryBase;
        // Only a positive minimum constrains; zero or a negative value means no minimum.
        MinItems = wire.MinItems is > 0 and var min ? min : null;
        // A maximum of zero is kept, so it forbids any entry; only a negative value means no
        // maximum.
        MaxItems = wire.MaxItems is >= 0 and var max ? max : null;
        // Absent means permitted.
        Orderable = wire.Orderable != false;
        Removable = wire.Removable != false;
        Label = wire.Label;
        Parent = parent;
        Order = order;
        FieldId = MagnoliaItemIds.Field(formId, wire.Path);
    }

    /// <summary>The form that declares the field.</summary>
    public string FormId { get; }

    /// <summary>Where the field sits inside its form listing ('/'-joined names).</summary>
    public string Path { get; }

    /// <summary>The field's own name, the last segment of <see cref="Path"/>.</summary>
    public string Name { get; }

    /// <summary>'composite' or 'multi'.</summary>
    public string Structure { get; }

    /// <summary>Whether the field is localized. Sub-fields follow this; see <see cref="Localized"/>.</summary>
    public bool OwnLocalized { get; }
    public string StoredIn { get; }
    public string NodeName { get; }
    public string? EntryBase { get; }
    public int? MinItems { get; }
    public int? MaxItems { get; }
    public bool Orderable { get; }
    public bool Removable { get; }
    public string? Label { get; }
    public MagnoliaStructuredField? Parent { get; }
    public int Order { get; }
    public Guid FieldId { get; }

    /// <summary>A multi field's entry shape; composites keep their parts in <see cref="Leaves"/>/<see cref="Nested"/>.</summary>
    public MagnoliaStructuredField? Inner { get; private set; }

    /// <summary>
    /// Why the field is not edited as parts (see the constants above); null means it is.
    /// </summary>
    public string? Reason { get; private set; }

    public bool IsComposite => Structure == "composite";
    public bool IsMulti => Structure == "multi";
    public bool IsEdited => Reason is null;

    /// <summary>The outermost field — the one behind the table property; its locale decides how many nodes exist.</summary>
    public MagnoliaStructuredField Top =>
        Parent is null ? this : Parent.Top;

    /// <summary>Whether this composite's parts are localized. A sub-composite follows its top-level field.</summary>
    public bool Localized => Top.OwnLocalized;

    /// <summary>A localized composite stored on its own node keeps one node per locale.</summary>
    public bool NodePerLocale => Parent is null && OwnLocalized;

    /// <summary>
    /// What a changeset stores for this field's value: the form that declared it and the
    /// path inside it.
    /// </summary>
    public string PartTypeKey => FormId + "#" + Path;

    /// <summary>A multi field proxies its entry shape; a composite reads its own.</summary>
    public IReadOnlyList<MagnoliaFieldDefinition> Leaves =>
        IsMulti ? Inner?.Leaves ?? [] : _leaves;

    /// <summary>
    /// A multi field's sub-fields are those of its entry shape. Walk relies on this when it
    /// descends from an Entry step.
    /// </summary>
    public IReadOnlyList<MagnoliaStructuredField> Nested =>
        IsMulti ? (Inner?.Nested ?? []) : _nested;

    public string DisplayName =>
        string.IsNullOrWhiteSpace(Label)
            ? MagnoliaTypeCatalog.NameOf(Name)
            : Label;

    /// <summary>
    /// The node carrying this composite's parts under its parent node, resolved for one
    /// locale.
    /// </summary>
    public string NodeNameIn(MagnoliaSchema schema, string locale)
    {
        // A sub-composite, or a composite that is not localized, has a single node whatever the
        // locale.
        if (!NodePerLocale || locale is null)
        {
            return NodeName;
        }

        return schema.PropertyOf(NodeName, localized: true, locale);
    }

    /// <summary>
    /// A free entry name — base + index, Magnolia's own: entries leave gaps where
    /// one was deleted.
    /// </summary>
    public string? NewEntryName(IReadOnlyCollection<string> taken)
    {
        // Entry names run base + index, for example with base "item" the names "item0" to
        // "item999".
        ArgumentNullException.ThrowIfNull(taken);
        var baseName = EntryBase ?? Name;
        var occupied = new HashSet<string>(taken, StringComparer.Ordinal);
        // The search starts at the entry count, so a new entry usually lands after the existing
        // ones. For example, taken {item0, item2} gives count 2; item2 is taken, so item3 is
        // returned and the gap at item1 is not reused first. With 1000 or more taken names this
        // loop never runs, because the start exceeds MaxEntryIndex.
        for (var index = System.Math.Min(taken.Count, 1000); index <= MaxEntryIndex; index++)
        {
            var candidate = baseName + index.ToString(CultureInfo.InvariantCulture);
            if (!occupied.Contains(candidate))
            {
                return candidate;
            }
        }

        // This second pass wraps around to fill the gaps below the starting index.
        for (var index = 0; index <= MaxEntryIndex; index++)
        {
            var candidate = baseName + index.ToString(CultureInfo.InvariantCulture);
            if (!occupied.Contains(candidate))
            {
                return candidate;
            }
        }

        // Every name from base0 to base999 is taken, so no entry can be added.
        return null;
    }

    /// <summary>
    /// Whether a node name is one of this field's entries — the configured base followed by
    /// digits, or (base unknown) any name.
    /// </summary>
    public bool IsEntryName(string name) =>
        EntryBase is null
            ? true
            : name.StartsWith(EntryBase, StringComparison.Ordinal)
                && name.Length > EntryBase.Length
                && name.Length <= EntryBase.Length + 3 // a decimal index of at most 999
                && name[EntryBase.Length..].All(char.IsAsciiDigit);

    /// <summary>
    /// Every structured field of a form, as trees. The form lists leaves by path
    /// ('title/title'), so a field's children are the leaves one level below it. One form
    /// may carry two listings of the same field (a duplicate name) — the first is kept.
    /// </summary>
    public static IReadOnlyList<MagnoliaStructuredField> Of(SchemaForm? form)
    {
        // A missing form or field list yields no trees instead of failing.
        var wires = form?.Fields;
        if (wires is null)
        {
            return [];
        }

        // Blank paths cannot be placed in the tree. Duplicate paths keep their first listing so
        // each field is built once.
        var fields = wires
            .Where(wire => !string.IsNullOrWhiteSpace(wire.Path))
            .GroupBy(wire => wire.Path, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        var tops = new List<MagnoliaStructuredField>();
        var order = 0;
        foreach (var wire in fields)
        {
            // Sub-fields are reached from their parent in Build, not from here.
            if (wire.Path.Contains('/'))
            {
                continue;
            }

            // The order counts every top-level listing, including non-structured ones, so it
            // matches the field's place among its form's top-level fields.
            order++;
            if (wire.Kind == "json" && wire.Structure is not null)
            {
                tops.Add(Build(form!.Id, wire, null, order, fields));
            }
        }

        return tops;
    }

    private static MagnoliaStructuredField Build(
        string formId,
        SchemaField wire,
        MagnoliaStructuredField? parent,
        int order,
        IReadOnlyList<SchemaField> all)
    {
        var field = new MagnoliaStructuredField(formId, wire, parent, order);
        // Only direct children, one segment deeper, belong to this field. Deeper listings are
        // picked up by the recursive Build.
        var children = all.Where(candidate => IsChildOf(candidate.Path, wire.Path)).ToList();
        if (field.IsMulti)
        {
            // The form lists the entry (a composite, in a JSON-backed field) under the
            // multi's own path; anything but a single such listing stays read-only.
            var entry = children.Count == 1 && children[0].Kind == "json"
                ? children[0]
                : null;
            if (entry is not null)
            {
                // The entry shape gets order 0 because it is the multi's only child.
                field.Inner = Build(formId, entry, field, 0, all);
            }

            // A node-stored multi is edited only when its entries are item-stored composites.
            field.Reason = field.StoredIn != "node"
                ? StorageUnknownReason
                : field.Inner is { IsComposite: true, StoredIn: "item" }
                    ? null
                    : EntriesUnknownReason;
            return field;
        }

        // The order counts leaves and nested composites together, so each keeps its place in the
        // listing.
        var order2 = 0;
        foreach (var child in children)
        {
            order2++;
            if (child.Kind == "json")
            {
                field._nested.Add(Build(formId, child, field, order2, all));
                continue;
            }

            var childLabel = child.Path[(child.Path.LastIndexOf('/') + 1)..];
            // A localized or upload sub-field is still listed, but it is forced read-only and
            // carries the reason shown to the user.
            var childReason = child.I18n ? LocalizedInsideReason
                : child.Kind == "attachment" ? UploadInsideReason
                : null;
            field._leaves.Add(new MagnoliaFieldDefinition(
                childLabel,
                child.Kind,
                field.Localized,
                child.Required,
                child.ReadOnly || childReason is not null,
                child.Label,
                MagnoliaItemIds.Field(formId, child.Path),
                order2,
                false,
                MagnoliaLink.Of(child),
                false,
                false,
                null,
                InPart: true,
                InPartReason: childReason,
                Help: child.Help));
        }

        // A multi field returned earlier, so only non-multi structures reach this switch. An
        // unknown structure or storage stays read-only.
        field.Reason = field.Structure switch
        {
            "switchable" => SwitchableReason,
            "composite" when field.StoredIn == "item" =>
                // A sub-composite of an entry is part of that entry's own value.
                parent is { IsMulti: true } ? null : OnItemReason,
            "composite" when field.StoredIn == "node" => null,
            _ => StorageUnknownReason,
        };
        return field;
    }

    /// <summary>
    /// The length check rejects a path like "a/", whose child name would be empty.
    /// </summary>
    private static bool IsChildOf(string candidate, string parent) =>
        candidate.Length > parent.Length + 1
        && candidate.StartsWith(parent + "/", StringComparison.Ordinal)
        && candidate.IndexOf('/', parent.Length + 1) < 0;

    /// <summary>
    /// Resolves a nodes-to-fields path through the tree: every node name names one of the
    /// current field's edited sub-fields (localized fields also under their generated names);
    /// below a multi field, a node name names one of its entries. Null when the path does not
    /// lead through edited fields, so a nested save never writes into a field Ixrovik leaves
    /// read-only.
    /// </summary>
    public static IReadOnlyList<MagnoliaStructureStep>? Walk(
        IReadOnlyList<MagnoliaStructuredField> tops,
        IReadOnlyList<string> names,
        MagnoliaSchema schema)
    {
        ArgumentNullException.ThrowIfNull(tops);
        ArgumentNullException.ThrowIfNull(names);
        // An empty name list gives an empty path, not null.
        var steps = new List<MagnoliaStructureStep>();
        MagnoliaStructureStep? owner = null;
        string? locale = null;
        foreach (var name in names)
        {
            // Below a multi field, the next name must be an entry name. The Entry step keeps the
            // multi field, whose Nested holds the entry's sub-fields.
            if (owner is { Kind: MagnoliaStructureStepKind.List } list)
            {
                // An entry name is checked against the entry base only; the entry itself is not
                // looked up.
                if (!list.Field.IsEntryName(name))
                {
                    return null;
                }

                owner = new MagnoliaStructureStep(MagnoliaStructureStepKind.Entry, list.Field, locale);
                steps.Add(owner);
                continue;
            }

            // Read-only fields are never matched, so a path through them fails.
            var siblings = owner is null ? tops : owner.Field.Nested;
            MagnoliaStructureStep? next = null;
            foreach (var field in siblings.Where(field => field.IsEdited))
            {
                if (name == field.NodeName)
                {
                    // The plain node name of a per-locale composite names the default
                    // locale's node.
                    if (field.NodePerLocale)
                    {
                        // Once set, the locale is carried by every later step.
                        locale = schema.DefaultLocale;
                    }

                    next = new MagnoliaStructureStep(
                        field.IsMulti ? MagnoliaStructureStepKind.List : MagnoliaStructureStepKind.Composite,
                        field,
                        locale);
                    break;
                }

                if (field.NodePerLocale)
                {
                    // The default locale is matched only by the plain node name above, so the
                    // generated localized names of the other locales are tried here.
                    var held = schema.Locales.FirstOrDefault(code =>
                        !string.Equals(code, schema.DefaultLocale, StringComparison.OrdinalIgnoreCase)
                        && name == schema.PropertyOf(field.NodeName, localized: true, code));
                    if (held is not null)
                    {
                        locale = held;
                        next = new MagnoliaStructureStep(
                            field.IsMulti ? MagnoliaStructureStepKind.List : MagnoliaStructureStepKind.Composite,
                            field,
                            locale);
                        break;
                    }
                }
            }

            if (next is null)
            {
                return null;
            }

            steps.Add(next);
            owner = next;
        }

        return steps;
    }
}

/// <summary>One step of a validated nested-save path.</summary>
internal sealed record MagnoliaStructureStep(
    MagnoliaStructureStepKind Kind,
    MagnoliaStructuredField Field,
    string? Locale);
