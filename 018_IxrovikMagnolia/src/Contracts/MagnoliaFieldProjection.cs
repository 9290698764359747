using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// The Magnolia answers' projection of a node's fields — everything above the
/// <see cref="MagnoliaValueCodec"/> (which only knows how to translate one value), which
/// would otherwise be re-decided in every handler.
/// </summary>
/// <remarks>
/// A type without a Form has its fields typed <b>from the property values themselves</b>;
/// a type with a Form brings its declared fields with it. Each value is decoded by the
/// field's <em>declared</em> shape.
/// </remarks>
internal static class MagnoliaFieldProjection
{
    /// <summary>
    /// The surfaced name of a Magnolia child list that could not be a field at all.
    /// </summary>
    internal const string ChildNodesReason =
        "This Magnolia link list keeps its entries as child nodes (a multi-value field with a child-node transformer); "
        + "Ixrovik shows it read-only. Edit it in Magnolia.";

    /// <summary>
    /// Which fields a node's type declares — the Form's, or, when there is none, the
    /// type's own followed by what the node itself holds.
    /// </summary>
    public static IReadOnlyList<MagnoliaFieldDefinition> DefinitionsOf(
        MagnoliaNode node, MagnoliaTypeInfo type, MagnoliaSchema schema)
    {
        // A Form's fields are taken as they stand; properties the Form does not declare are not
        // surfaced at all.
        if (type.HasForm)
        {
            return type.Fields;
        }

        // Property-only fields come after the declared ones, in the node's own order:
        // appending overlaps nothing already projected, so every declared field keeps its
        // ordinal, and everything not declared is still seen.
        var property = PropertyFields(node, type, schema);
        // The array is sized to both lists exactly, so every slot is filled by the two loops
        // below.
        var merged = new MagnoliaFieldDefinition[type.Fields.Count + property.Count];
        var n = 0;
        foreach (var field in type.Fields)
        {
            merged[n++] = field;
        }

        foreach (var field in property)
        {
            merged[n++] = field;
        }

        return merged;
    }

    /// <summary>
    /// Every surfaceable field as an answer, in its <em>declared</em> kind; composed fields
    /// are left out.
    /// </summary>
    /// <param name="storedOrder">
    /// Stamps each field that has a value with its <b>position among the node's property
    /// names</b>.
    /// </param>
    public static IReadOnlyList<FieldValue> FieldsOf(
        MagnoliaNode node, MagnoliaTypeInfo type, MagnoliaStoreReads reads, string locale,
        bool includeNative = false, bool includeOrigin = false, bool storedOrder = false)
        => DefinitionsOf(node, type, reads.Schema)
            .Where(field => !field.IsComposed)
            .Select(field => FieldOf(node, field, reads, locale, includeNative, includeOrigin, storedOrder))
            .ToArray();

    /// <summary>
    /// One field of a node as an answer value, in its declared kind.
    /// </summary>
    public static FieldValue FieldOf(
        MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaStoreReads reads, string locale,
        bool includeNative = false, bool includeOrigin = false, bool storedOrder = false)
    {
        var schema = reads.Schema;

        // An upload is read together with its file node.
        if (field.Kind == ContentFieldKind.Attachment)
        {
            return UploadFieldOf(node, field, reads, locale, includeNative, includeOrigin);
        }

        var property = field.PropertyIn(schema, locale);
        var all = node.Record.Properties;
        // Ordinal order matches PropertyFields' ordering, so a stored ordinal lines up with the
        // property-derived definition order; with no properties the list is empty and the ordinal
        // is -1.
        var names = all?.Keys.Order(StringComparer.Ordinal).ToList() ?? [];
        var ordinal = names.IndexOf(property);

        var value = node.Property(property);
        var read = MagnoliaValueCodec.Read(field, value, reads.StoreId, reads.Identities.Known);
        var empty = value is null || IsEmpty(value);

        // `~`: why the value is read-only, if it is — the field's own reason, the codec's
        // refusal, or a link list Magnolia keeps as child nodes.
        var reason = field.ReadOnlyReason
                     ?? read.Refusal
                     ?? StoredAsChildren(node, field, property);

        var canonical = read.IsCovered ? read.Canonical : null;

        // A reference selection's answer value is its raw native value, replacing whatever the
        // codec decoded, even when the codec did not cover it.
        if (field.Kind == ContentFieldKind.NativeText && value is not null)
        {
            canonical = MagnoliaValueCodec.Native(value);
        }

        // An image carries its asset in its canonical value, so nothing more needs reading.
        ContentReferenceValue? asset = field.Kind is ContentFieldKind.Image && canonical != null
            && CanonicalFieldValues.TryParseImage(canonical, out var image)
                ? image?.Asset
                : null;

        // The field's position among the node's property names — only when `storedOrder`
        // asks for it and the field has a value.
        var storeOrdinal = empty || !storedOrder ? (int?)null : ordinal;

        // The edit's working value — only when asked for and there is a value.
        var working = includeNative && !empty ? MagnoliaValueCodec.Native(value!) : null;

        // Where the value comes from: the node's own store, or the type's default for an
        // empty property.
        var origin = includeOrigin
            ? empty ? FieldValueOrigin.TypeDefault : FieldValueOrigin.Own
            : (FieldValueOrigin?)null;

        return new FieldValue(
            field.Name,
            field.Kind,
            canonical,
            reason,
            field.FieldId,
            storeOrdinal,
            working,
            asset,
            origin,
            field.Kind == ContentFieldKind.RichText ? ContentRichTextSpelling.Markup : null);
    }

    /// <summary>
    /// An upload as one answer value — its image and attachment state and the file's
    /// properties are the answer's own data; nothing of them is re-encoded here.
    /// </summary>
    private static FieldValue UploadFieldOf(
        MagnoliaNode node, MagnoliaFieldDefinition field, MagnoliaStoreReads reads, string locale,
        bool includeNative, bool includeOrigin)
    {
        var read = MagnoliaUploadFields.Read(node, field, reads.Schema, locale, reads.StoreId,
            reads.Identities.Known);
        // The file node, when the field declares one; its identity is the native handle.
        var fileNode = field.File is null ? null : MagnoliaUploadFields.FileNodeOf(node, field, reads.Schema, locale);

        var canonical = read.IsCovered ? read.Canonical : null;
        ContentReferenceValue? asset =
            canonical is not null && ContentReferenceValue.TryParse(canonical, out var parsed) ? parsed : null;

        return new FieldValue(
            field.Name,
            field.Kind,
            canonical,
            field.ReadOnlyReason ?? read.Refusal,
            field.FieldId,
            null,
            includeNative && fileNode is not null ? $"{node.Workspace}:{fileNode.Uuid}" : null,
            asset,
            includeOrigin ? (fileNode is null ? FieldValueOrigin.TypeDefault : FieldValueOrigin.Own) : (FieldValueOrigin?)null,
            null);
    }

    /// <summary>
    /// Every field's reference targets, for metadata hydration — authors, categories,
    /// related entries, an image's asset. Unparseable values are skipped: a target it
    /// cannot read is not one it can display.
    /// </summary>
    public static IEnumerable<NodeAddress> TargetsOf(
        MagnoliaNode node, MagnoliaTypeInfo type, MagnoliaSchema schema)
    {
        foreach (var field in DefinitionsOf(node, type, schema).Where(static f =>
            f.Kind is ContentFieldKind.RichText or ContentFieldKind.Image
            or ContentFieldKind.Reference or ContentFieldKind.ReferenceList or ContentFieldKind.Attachment))
        {
            // Uploads resolve their own targets, including the file node, so the per-locale
            // property reading below does not apply to them.
            if (field.Kind == ContentFieldKind.Attachment)
            {
                foreach (var target in MagnoliaUploadFields.TargetsOf(node, field, schema))
                {
                    yield return target;
                }

                continue;
            }

            // Every locale's value, not just the edited one's: a referenced entry is only
            // fetchable in a locale its own node carries a value in.
            foreach (var locale in field.Localized ? schema.Locales : [schema.DefaultLocale])
            {
                var property = node.Property(field.PropertyIn(schema, locale));
                // Link lists are handed to the link-list reader whatever the property holds,
                // including null, so a list kept as child nodes is handled there.
                if (field.Kind == ContentFieldKind.ReferenceList)
                {
                    foreach (var target in MagnoliaLinkLists.TargetsOf(field.Link, property))
                    {
                        yield return target;
                    }

                    continue;
                }

                // Only single string values are read past this point; a multi-value or non-string
                // property of a reference, image or rich-text field yields no target.
                if (property?.Value is not { ValueKind: JsonValueKind.String } value)
                {
                    continue;
                }

                var text = value.GetString()!;
                if (field.Kind == ContentFieldKind.Reference
                    && Guid.TryParse(text, out var identity))
                {
                    // A reference with no declared link workspace is looked up in "website"; a
                    // value that is not a GUID is skipped rather than guessed at.
                    yield return NodeAddress.Of(field.Link?.Workspace ?? "website", identity);
                    continue;
                }

                if (field.Kind == ContentFieldKind.Image && MagnoliaValueCodec.AssetOf(text) is { } asset)
                {
                    yield return asset;
                    continue;
                }

                // Rich text may carry several embedded links, so every target it holds is yielded
                // and none stops the scan.
                if (field.Kind == ContentFieldKind.RichText)
                {
                    foreach (var target in MagnoliaRichText.TargetsOf(text))
                    {
                        yield return target;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The <c>~</c> for a Magnolia child list that kept its entries as child nodes — a
    /// multi-value field with a child-node transformer (the field exists, and has no
    /// property to decode). Recognised from the node's own children: the type's reference
    /// list under that name, and no property of the name.
    /// </summary>
    internal static string? StoredAsChildren(MagnoliaNode node, MagnoliaFieldDefinition field, string property)
        => field.Kind == ContentFieldKind.ReferenceList
           && node.Property(property) is null
           && (node.Record.Children ?? []).Any(child => child.Name == property)
            ? ChildNodesReason
            : null;

    /// <summary>
    /// The fields a node's own properties make up. Properties with a namespace prefix
    /// (<c>:</c>) are storage markers, not fields.
    /// </summary>
    /// <remarks>
    /// Grouped per field rather than per property: a translated property's name carries
    /// its locale's suffix (compared case-insensitively), and the suffix is locale, not
    /// part of the field.
    /// </remarks>
    private static IReadOnlyList<MagnoliaFieldDefinition> PropertyFields(
        MagnoliaNode node, MagnoliaTypeInfo type, MagnoliaSchema schema)
    {
        // Names holding ':' are left out, so a prefixed marker never becomes a field; the ordinal
        // sort makes the field order independent of how the store enumerated them.
        var properties = (node.Record.Properties ?? new Dictionary<string, NodeProperty>())
            .Where(p => !p.Key.Contains(':'))
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ToArray();

        // Every configured non-default locale's suffix.
        var suffixes = schema.Locales
            .Where(l => !string.Equals(l, schema.DefaultLocale, StringComparison.OrdinalIgnoreCase))
            .Select(schema.SuffixOf)
            .ToArray();

        // The group key is the name without the first locale suffix it ends with, so a
        // translated property groups with its field.
        string GroupKeyOf(string name)
        {
            // The first matching suffix wins, so with overlapping suffixes the order of
            // schema.Locales decides the group. The length check keeps a name that is only a
            // suffix as its own field instead of an empty key.
            var suffix = suffixes.FirstOrDefault(candidate =>
                name.EndsWith(candidate, StringComparison.OrdinalIgnoreCase)
                && name.Length > candidate.Length);

            // For example, with a suffix "_de" the name "title_de" groups under "title"; "_de"
            // alone stays "_de".
            return suffix is null ? name : name[..^suffix.Length];
        }

        var groups = properties.GroupBy(p => GroupKeyOf(p.Key), StringComparer.Ordinal).ToArray();

        return groups.Select((group, index) =>
        {
            // The untranslated property is preferred as the representative because the key equals
            // its name; a group holding only translations falls back to its first entry in ordinal
            // order.
            var representative = group.FirstOrDefault(p => p.Key == group.Key).Value ?? group.First().Value;
            // One link-like value anywhere in the group makes the whole field a link and drops its
            // inferred kind, so a translation holding a UUID is enough.
            var anyLink = group.Any(p => LooksLikeLink(p.Value));

            // An entry's `name` is its node's name.
            var wellKnown = node.Kind == MagnoliaNodeKind.Entry && group.Key == "name";

            // An asset node's field ids are the asset types' own; every other node's come
            // from its type and the property's name.
            var id = node.Kind == MagnoliaNodeKind.Asset
                ? MagnoliaAssetTypes.FieldIdOf(group.Key)
                : MagnoliaItemIds.Field(type.Key, group.Key);

            return new MagnoliaFieldDefinition(
                group.Key,
                anyLink ? null : KindOfProperty(representative),
                group.Any(p => p.Key != group.Key),
                false,
                false,
                null,
                id,
                type.Fields.Count + index,
                true,
                null,
                anyLink,
                wellKnown,
                null,
                false,
                null,
                null,
                false,
                null,
                null,
                null);
        }).ToArray();
    }

    /// <summary>Whether a property's value is honestly a reference to another node.</summary>
    internal static bool LooksLikeLink(NodeProperty property)
    {
        if (property is null)
        {
            return false;
        }

        // Typed node references and paths are links by their type alone, whatever their value.
        if (property.Type is "Reference" or "WeakReference" or "Path")
        {
            return true;
        }

        if (property.Type != "String")
        {
            return false;
        }

        if (property.Values is null)
        {
            // A single-valued string is a link only when its value parses as a UUID; a missing
            // value is not.
            return property.Value is { } single && Link(single);
        }

        // For a multi-valued string, one UUID among the values is enough.
        return property.Values.Any(Link);

        // Magnolia's UUIDs carry `jcr:uuid`'s own `jcr:` prefix when they were copied out of
        // the stored representation — the prefix is not part of the identity.
        static bool Link(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var candidate = value.GetString()!.Trim();
            if (candidate.StartsWith("jcr:", StringComparison.Ordinal))
            {
                // For example, "jcr:" followed by a UUID leaves just the UUID to be parsed.
                candidate = candidate[4..];
            }

            // Only the hyphenated 36-character form counts, so braces or a bare 32-digit hex
            // string are not taken as links.
            return Guid.TryParseExact(candidate, "D", out _);
        }
    }

    /// <summary>The kind a property's <em>own value</em> declares it as.</summary>
    private static string? KindOfProperty(NodeProperty property)
        => property.IsMultiple
            ? property.Type == "String" ? "textList" : null
            : property.Type switch
            {
                "String" => "text",
                "Boolean" => "boolean",
                "Long" or "Double" or "Decimal" => "number",
                "Date" => "dateTime",

                // Anything else, a Binary property among them, has no kind of its own.
                _ => null
            };

    /// <summary>
    /// Whether a property holds nothing at all — no values, a null value or an empty text.
    /// </summary>
    private static bool IsEmpty(NodeProperty property)
        => property.Values is { Count: 0 }
           || (property.Values is null && property.Value is null)
           || property.Value is { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null }
           || (property.Value is { ValueKind: JsonValueKind.String } text && text.GetString()!.Length == 0);
}
