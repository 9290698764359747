using System.Globalization;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// Writes the touched fields of a Magnolia item as Magnolia properties. Each field is judged against
/// the value the item keeps now, the items its values link to are resolved before anything is
/// written, and a value that cannot be stored refuses the whole write.
/// </summary>
internal static class MagnoliaFieldWrites
{
    /// <summary>
    /// The property writes a patch's touched fields make on one Magnolia item, or the reason the whole
    /// write is refused - a field the item does not keep, a value Magnolia could not store, or a
    /// reference a link would not link - so no item is written a value the reads could not read.
    /// <paramref name="creating"/> is an item being given its first page: the field's value reason is
    /// checked instead of its read-only reason, and everything else is the same rule a write of an
    /// existing item is judged by.
    /// </summary>
    public static async Task<(IReadOnlyList<MagnoliaPropertyChange>? Changes, MutationOutcome.Rejected? Refusal)> EncodeAsync
        (MagnoliaStoreReads reads, MountReader reader, MagnoliaNode node, FieldPatch patch, string locale,
         CancellationToken cancellationToken, bool creating = false)
    {
        var type = reads.Types.TypeOf(node);
        // ToDictionary throws on a repeated field name, so every definition name must be unique.
        // Names are matched case-sensitively.
        var definitions = MagnoliaFieldProjection.DefinitionsOf(node, type, reads.Schema)
            .ToDictionary(field => field.Name, StringComparer.Ordinal);

        // What the item keeps no field under is refused before anything else touches the store.
        var unknown = patch.TouchedFields.Where(name => !definitions.ContainsKey(name)).ToArray();
        // Unknown names are refused as a group before any per-field check, so later lookups into
        // definitions cannot miss.
        if (unknown.Length > 0)
            return (null, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
                $"This Magnolia item has no field {string.Join(", ", unknown.Select(name => $"'{name}'"))}. " +
                $"Nothing was saved.",
                unknown.Select(name => new FieldRejection(name, "This item has no field of that name.")).ToArray()));

        // Every write is judged before any is made, against the value the item keeps now.
        foreach (var name in patch.TouchedFields)
        {
            var definition = definitions[name];
            var fieldProperty = definition.PropertyIn(reads.Schema, locale);
            var stored = node.Property(fieldProperty);
            // An item being created is judged by the field's value reason, because a read-only
            // field still takes its first value. An existing item is judged by the read-only
            // reason.
            var refusal = creating ? definition.ValueReason : definition.ReadOnlyReason;

            // A file is several properties, which MagnoliaValueCodec does not read, so it is judged by
            // its own reader.
            refusal ??= definition.Kind == ContentFieldKind.Attachment
                ? MagnoliaUploadFields.Read(node, definition, reads.Schema, locale, reads.StoreId,
                    reads.Identities.Known).Refusal
                : MagnoliaValueCodec.Read(definition, stored, reads.StoreId, reads.Identities.Known).Refusal
                    ?? MagnoliaFieldProjection.StoredAsChildren(node, definition, fieldProperty)
                    ?? (stored?.Type == "Binary" ? "Magnolia keeps a binary here; Ixrovik does not write over it." : null);
            // This pass runs before TargetsAsync, so a write refused here never sends a resolve
            // request to the store.
            if (refusal is not null)
                return (null, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability,
                    $"'{name}' cannot be saved: {refusal} Nothing was saved.",
                    new[] { new FieldRejection(name, refusal) }));
        }

        // Every reference a write would link is resolved, in one request, before anything is written.
        var targets = await TargetsAsync(reads, reader, definitions, patch, cancellationToken).ConfigureAwait(false);

        var changes = new List<MagnoliaPropertyChange>();
        var rejections = new List<FieldRejection>();
        // The refusal kind stays Invalid while every rejection blames the value. One rejection
        // that blames the field itself turns the whole refusal into NotSupported, and later value
        // rejections do not turn it back.
        var applicability = MutationOutcome.RejectionKind.Validation;
        foreach (var name in patch.TouchedFields)
        {
            var definition = definitions[name];
            // A touched field with no value in the patch leaves canonical null and is treated as a
            // clear.
            patch.TryGetValue(name, out var canonical);

            // A file is not one property, so it has its own encoding.
            if (definition.Kind == ContentFieldKind.Attachment)
            {
                // A file's target lookup gives the address alone, or null when the id did not
                // resolve.
                var file = MagnoliaUploadFields.Encode(node, definition, reads.Schema, locale, canonical,
                    reads.StoreId, id => targets.TryGetValue(id, out var target) ? target.Address : null);
                if (file.Refusal is not null)
                {
                    rejections.Add(new FieldRejection(name, file.Refusal));
                    if (file.Applicability)
                        applicability = MutationOutcome.RejectionKind.Applicability;
                    continue;
                }
                // A file whose encoding finds nothing changed adds no change at all, instead of an
                // identical write.
                if (!file.IsUnchanged)
                    changes.Add(new MagnoliaPropertyChange(
                        definition.Name, definition.FieldId, definition.Localized ? locale : "",
                        file.Name, null, null, new MagnoliaFileChange(
                            definition.File!.Type, file.Before?.ToString(), file.Write!)));
                continue;
            }

            var property = definition.PropertyIn(reads.Schema, locale);
            var stored = node.Property(property);

            // A touched field with no canonical value is neither refused nor encoded. It gets a
            // change with a null write, which is how the field is cleared.
            var (write, refusal, applies) = canonical is not null ? Encode(definition, canonical, stored, reads.StoreId, targets) : (null, null, false);
            if (refusal is not null)
            {
                rejections.Add(new FieldRejection(name, refusal));
                if (applies)
                    applicability = MutationOutcome.RejectionKind.Applicability;
                continue;
            }

            changes.Add(new MagnoliaPropertyChange(
                definition.Name, definition.FieldId, definition.Localized ? locale : "", property,
                WriteOf(stored), write));
        }

        // Unlike the checks before, this pass collects every rejection rather than stopping at the
        // first. The refusal then names all fields at once, and no change is returned alongside
        // it.
        if (rejections.Count > 0)
            return (null, new MutationOutcome.Rejected(applicability,
                $"Magnolia cannot store {string.Join(" ", rejections.Select(r => $"'{r.Field}': {r.Message.TrimEnd('.')}."))} " +
                $"Nothing was saved.", rejections));

        return (changes, null);
    }

    /// <summary>
    /// The write keeping the item's own property type, or null when the item keeps no value under it -
    /// a single stays single and a multi stays multi.
    /// </summary>
    public static PropertyWrite? WriteOf(NodeProperty? stored) =>
        stored is null ? null
        : stored.Values is { } values ? PropertyWrite.Multiple(stored.Type, values.Select(Text).ToArray())
        : stored.Value is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } value
            ? PropertyWrite.Single(stored.Type, Text(value))
            : null;

    /// <summary>
    /// One stored JSON value as text: a string as itself, a boolean as "true" or "false", anything
    /// else as its raw JSON.
    /// </summary>
    private static string Text(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => value.GetRawText()
        };

    /// <summary>
    /// One field, from the canonical value the source was told to make: the write, or why the
    /// connector cannot store the value (the flag marks a refusal the field itself, not the value,
    /// is the cause of).
    /// </summary>
    private static (PropertyWrite? Write, string? Refusal, bool Applicability) Encode
        (MagnoliaFieldDefinition field, string canonical, NodeProperty? stored, string storeId,
         IReadOnlyDictionary<Guid, MagnoliaRichText.LinkTarget> targets)
    {
        switch (field.Kind)
        {
            case ContentFieldKind.Text:
            case ContentFieldKind.MultilineText:
                // Written as Magnolia's own String, in the canonical text it is already in.
                return (PropertyWrite.Single("String", canonical), null, false);

            case ContentFieldKind.RichText:
            {
                // Only targets resolved from rich text carry a path. A rich text link to an id
                // that was never resolved gets null and fails the save.
                var (markup, unstored) = MagnoliaRichText.Write(canonical, storeId, reference =>
                    Guid.TryParseExact(reference.Target, "D", out var id) && targets.TryGetValue(id, out var target) ? target : null);
                // A reference the connector could not link fails the save.
                return unstored is not null
                    ? (null, unstored, true)
                    : (PropertyWrite.Single("String", markup), null, false);
            }

            case ContentFieldKind.Boolean:
                return CanonicalFieldValues.TryParseBoolean(canonical, out var flag)
                    ? (PropertyWrite.Single("Boolean", CanonicalFieldValues.Format(flag)), null, false)
                    : (null, "The value is not a flag (true or false).", false);

            case ContentFieldKind.Integer:
                return CanonicalFieldValues.TryParseInteger(canonical, out var integer)
                    ? (PropertyWrite.Single("Long", CanonicalFieldValues.Format(integer)), null, false)
                    : (null, "The value is not a whole number.", false);

            case ContentFieldKind.Number:
            {
                if (!CanonicalFieldValues.TryParseNumber(canonical, out var number))
                    return (null, "The value is not a number.", false);
                // The write keeps the stored property's type: a Long while the value is a whole number
                // in range, a Decimal, and a Double otherwise.
                var write = stored?.Type switch
                {
                    "Long" when number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue =>
                        PropertyWrite.Single("Long", ((long)number).ToString(CultureInfo.InvariantCulture)),
                    "Decimal" => PropertyWrite.Single("Decimal", canonical),
                    _ => PropertyWrite.Single("Double", canonical)
                };
                return (write, null, false);
            }

            case ContentFieldKind.Date:
            case ContentFieldKind.DateTime:
            {
                if (!CanonicalFieldValues.TryParseDateTime(canonical, out var moment, out var utc))
                    return (null, "The value is not a date and time (yyyy-MM-ddTHH:mm:ssZ).", false);
                if (!utc)
                    return (null, "Magnolia keeps dates in UTC; the value names no zone (end it with Z).", false);
                // The moment is written with milliseconds and a literal Z, for example
                // "2024-01-02T03:04:05.000Z". Only UTC input reaches this line.
                return (PropertyWrite.Single("Date", moment.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)), null, false);
            }

            case ContentFieldKind.Reference:
            {
                // A parse that succeeds but yields no reference is refused like a parse failure.
                if (!ContentReferenceValue.TryParse(canonical, out var reference) || reference is null)
                    return (null, "The value is not a link reference.", false);
                // A link whose named store is not this Magnolia site is refused.
                if (!StringComparer.Ordinal.Equals(reference.Store, storeId))
                    return (null, $"The link names an item of another store ({reference.Store}); Magnolia links only its own pages.", true);
                // The target must be an item the connector resolved, in the workspace this field links
                // into - the website workspace when the field names none.
                var workspace = field.Link?.Workspace ?? "website";
                // The target must have resolved and must sit in the field's workspace. An id that
                // resolved into another workspace is refused like an unknown one, so a page link
                // cannot point at a dam asset.
                if (!Guid.TryParseExact(reference.Target, "D", out var reference_id) || !targets.TryGetValue(reference_id, out var target) || target.Address.Workspace != workspace)
                    return (null, workspace == "website"
                        ? "The link names no page of this Magnolia site that your Magnolia user may read."
                        : $"The link names no item of Magnolia's '{workspace}' workspace, which this field links into.", true);
                return (PropertyWrite.Single("String", target.Address.Uuid), null, false);
            }

            case ContentFieldKind.ReferenceList:
                // A link list needs the workspace its items belong to; without it the list is refused.
                return field.Link is not { } link
                    ? (null, "Magnolia's connector does not state which workspace this link list names items of (a connector before its link facts); Ixrovik shows it read-only. Update the Ixrovik connector in Magnolia, or edit it in Magnolia.", true)
                    : MagnoliaLinkLists.Write(link, canonical, storeId,
                        id => targets.TryGetValue(id, out var target) ? target.Address : null);

            case ContentFieldKind.Image:
            {
                if (!CanonicalFieldValues.TryParseImage(canonical, out var image) || image is null)
                    return (null, "The value is not an image.", false);
                // Any image detail beyond the asset would be lost on save, so it refuses rather
                // than drops it. An image without an asset is refused too.
                if (image.Asset is null || image.Alt is not null || image.Width is not null || image.Height is not null || image.Variants is not null || image.Loop || image.Autoplay)
                    return (null, "Magnolia's image field keeps only the asset it names (no text, size or variants).", true);
                if (!StringComparer.Ordinal.Equals(image.Asset.Store, storeId))
                    return (null, $"The image names an asset of another store ({image.Asset.Store}).", true);
                // The asset must be an item of the dam workspace the connector resolved.
                if (!Guid.TryParseExact(image.Asset.Target, "D", out var asset_id) || !targets.TryGetValue(asset_id, out var asset) || asset.Address.Workspace != "dam")
                    return (null, "The image names no asset of this Magnolia site that your Magnolia user may read.", true);
                // Magnolia's image field keeps the asset as its uuid prefixed with "jcr:", unlike
                // a content reference, which keeps the bare uuid.
                return (PropertyWrite.Single("String", "jcr:" + asset.Address.Uuid), null, false);
            }

            case ContentFieldKind.TextList:
                return CanonicalFieldValues.TryParseTextList(canonical, out var items)
                    ? (PropertyWrite.Multiple("String", items), null, false)
                    : (null, "The value is not a text list.", false);

            default:
                // Any kind not listed here is refused as a limit of the field, whatever its value.
                return (null, "Ixrovik does not write Magnolia fields of this kind.", true);
        }
    }

    /// <summary>
    /// Every item this patch's link-shaped values name, resolved in one request. An item named from
    /// rich text is read for its path and, in the dam, its extension; any other resolved item keeps
    /// its address alone. An item that does not resolve is left out.
    /// </summary>
    private static async Task<IReadOnlyDictionary<Guid, MagnoliaRichText.LinkTarget>> TargetsAsync
        (MagnoliaStoreReads reads, MountReader reader, IReadOnlyDictionary<string, MagnoliaFieldDefinition> definitions,
         FieldPatch patch, CancellationToken cancellationToken)
    {
        var wanted = new HashSet<Guid>();
        var richText = new HashSet<Guid>();
        void Reference(HashSet<Guid> into, ContentReferenceValue reference)
        {
            // References naming another store, or a target that is not a hyphenated "D" guid, are
            // never asked for. Encode refuses them on its own.
            if (StringComparer.Ordinal.Equals(reference.Store, reads.StoreId) && Guid.TryParseExact(reference.Target, "D", out var id))
                into.Add(id);
        }
        foreach (var name in patch.TouchedFields)
        {
            if (!patch.TryGetValue(name, out var canonical) || canonical is null)
                continue;
            switch (definitions[name].Kind)
            {
                case ContentFieldKind.Reference:
                    if (ContentReferenceValue.TryParse(canonical, out var reference) && reference is not null)
                        Reference(wanted, reference);
                    break;
                case ContentFieldKind.Image:
                    if (CanonicalFieldValues.TryParseImage(canonical, out var image) && image?.Asset is { } asset)
                        Reference(wanted, asset);
                    break;
                case ContentFieldKind.Attachment:
                    if (CanonicalFieldValues.TryParseAttachment(canonical, out var attachment) && attachment is not null)
                        Reference(wanted, attachment);
                    break;
                case ContentFieldKind.ReferenceList:
                    foreach (var listed in MagnoliaLinkLists.ReferencesOf(canonical))
                        Reference(wanted, listed);
                    break;
                case ContentFieldKind.RichText:
                    if (MagnoliaRichText.ReferencesOf(canonical) is { } references)
                        foreach (var linked in references)
                            Reference(richText, linked);
                    break;
            }
        }
        var resolved = new Dictionary<Guid, MagnoliaRichText.LinkTarget>();
        // When no touched field names a link in this store, no request is made.
        if (wanted.Count + richText.Count == 0)
            return resolved;

        // Ids already known as parts are not asked for again; what resolves is remembered.
        var addresses = await reads.Identities.ResolveAsync(
            wanted.Concat(richText).Where(id => reads.Parts.KnownPart(id) is null).ToArray(), cancellationToken,
            issued => reads.Parts.Remember(issued)).ConfigureAwait(false);
        foreach (var (id, address) in addresses)
        {
            // Only rich text needs a path and an extension to build its markup. Other links keep
            // just the address, with empty path and extension.
            if (!richText.Contains(id))
            {
                resolved[id] = new MagnoliaRichText.LinkTarget(address, "", "");
                continue;
            }
            var node = await reads.NodeAsync(reader, id, cancellationToken).ConfigureAwait(false);
            // A rich text id that resolved but whose node cannot be read is left out. Its link
            // then fails as unlinkable when the markup is written.
            if (node is null)
                continue;
            // A node of the dam keeps its extension on its resource; a page takes the page link extension.
            var extension = address.Workspace != "dam"
                ? MagnoliaRichText.PageLinkExtension
                : MagnoliaStoreReads.ResourceOf(node)?.Properties is { } properties
                  && properties.TryGetValue("extension", out var extended)
                  && extended.Value is { ValueKind: JsonValueKind.String } value
                    ? value.GetString() ?? ""
                    : "";
            resolved[id] = new MagnoliaRichText.LinkTarget(address, node.Path, extension);
        }
        return resolved;
    }
}
