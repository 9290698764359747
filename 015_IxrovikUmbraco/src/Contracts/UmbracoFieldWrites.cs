using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content.Contracts;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The provider-internal half of saving: turns a caller's <see cref="FieldPatch"/> into
/// the stored values it means, judged against the same shape projection reads use so the
/// two directions cannot disagree about which field is which or whether it can be written.
/// </summary>
internal static class UmbracoFieldWrites
{
    /// <summary>Encodes a patch into the values to write, or the reason none of them can be. Nothing is encoded into a half-written plan: a patch touching three fields where the third is a read-only field rejects the whole save, naming it.</summary>
    public static (IReadOnlyList<(UmbracoPropertyInfo Property, JsonNode? Value)>? Values, MutationOutcome.Rejected? Refusal) Encode(
        UmbracoWriteTarget target,
        FieldPatch patch,
        string? locale,
        string storeId,
        UmbracoTypeCatalog types,
        Func<Guid, string?> mediaTypeAliasOf,
        string? sharedReadOnlyReason = null)
    {
        // Encoded values, refusals for bad or unwritable input, and read-only refusals are kept
        // apart so the whole patch is judged before anything is returned and the refusal kind can
        // be chosen afterwards.
        var values = new List<(UmbracoPropertyInfo, JsonNode?)>();
        var problems = new List<FieldRejection>();
        var readOnly = new List<FieldRejection>();
        foreach (var id in patch.TouchedFields)
        {
            // The result of TryGetValue is not checked: a touched field with no value leaves
            // wanted null, and that null goes on to be encoded as a clear.
            patch.TryGetValue(id, out var wanted);
            var property = target.Type.Property(id);
            var shape = property is null ? null : types.ShapeOf(property);
            // The lookup may match loosely, so the alias is checked again with an exact ordinal
            // compare; a composition's alias is still rejected, because it names a grouping and
            // not a field that holds a value.
            if (property is null || !string.Equals(property.Alias, id, StringComparison.Ordinal) || shape?.Role == UmbracoFieldRole.Composition)
                problems.Add(new FieldRejection(id, $"'{id}' is not a field of this item."));
            else
            {
                // The same projection a read uses decides writability, so a field a read reports
                // as read-only is refused here with the same reason.
                var field = UmbracoFieldProjection.FieldOf(target.ViewItem, property, types, storeId, locale, includeNative: false, includeOrigin: false, storedOrder: false, sharedReadOnlyReason);
                if (field is null || field.ReadOnlyReason is not null)
                    readOnly.Add(new FieldRejection(id, field?.ReadOnlyReason ?? $"'{id}' cannot be written here."));
                else if (ForeignStore(wanted, storeId) is { } foreignStore)
                    // A reference naming another store is a link, not a value: encoding it would substitute this store's prefix over theirs and turn a real link into a fake one. Refused outright rather than silently relabelled.
                    readOnly.Add(new FieldRejection(id, $"'{id}' names an item of another store ({foreignStore}); a link between stores is not something a save writes."));
                else
                {
                    var stored = StoredOf(target, property, locale);
                    // The stored value is passed to the codec only when it carries something, so
                    // an empty string or empty array is treated like no stored value at all.
                    var encoded = UmbracoValueCodec.Write(shape!, wanted, storeId, stored is { } s && !IsEmpty(s) ? s : null, mediaTypeAliasOf);
                    if (!encoded.IsWritable) problems.Add(new FieldRejection(id, encoded.Refusal!));
                    else values.Add((property, encoded.Value));
                }
            }
        }
        // Read-only first: it is version-stable, where the other refusals describe the stored item as it stood when the caller read it — a retry after refetching fixes them, but would only lead to rediscovering a second read-only field under the first. One set per attempt; the second follows the next fetch.
        if (readOnly.Count > 0) return (null, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Authorization,
            $"{string.Join(" ", readOnly.Select(r => r.Message))} Nothing was saved.", readOnly));
        // Reached only when no field was read-only; every invalid field is named at once, and no
        // values are returned.
        if (problems.Count > 0) return (null, new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Validation,
            $"{string.Join(" ", problems.Select(r => r.Message))} Nothing was saved.", problems));
        return (values, null);
    }

    /// <summary>The management operations to apply to the stored item, and the field-level record of what each one means — two views of one decision, so what is applied and what the caller is told cannot drift apart. A value that is not supplied is left as it is.</summary>
    public static UmbracoWritePlan Plan(
        UmbracoWriteTarget target,
        IEnumerable<(UmbracoPropertyInfo Property, JsonNode? Value)> values,
        string? locale,
        UmbracoTypeCatalog types)
    {
        var operations = new List<UmbracoPatchOperation>();
        var writes = new List<UmbracoFieldWrite>();
        foreach (var (property, value) in values)
        {
            // A field that does not vary by culture is always written with a null culture,
            // whatever locale the caller gave.
            var culture = property.VariesByCulture ? locale : null;
            var stored = StoredOf(target, property, locale);
            var before = stored is { } priorSite && !IsEmpty(priorSite) ? priorSite.GetRawText() : null;
            // A clear with nothing stored produces no operation and no write record, so clearing
            // an already empty field is not reported as a change.
            if (value is not null || stored is not null)
            {
                // A block field is patched inside its owning property's block value; any other
                // field is patched as a value on the item itself.
                if (target.Block is { } block)
                {
                    // Clearing a block's value removes its entry; a value with nothing stored yet is appended whole.
                    if (value is null) operations.Add(UmbracoPatchOperation.Remove(UmbracoPatchPaths.BlockValueEntry(block.Property.Alias, block.PropertyCulture, block.BlockKey, property.Alias, culture, propertySegment: null, blockValueSegment: null, settings: false, inRichText: block.InRichText)));
                    else if (stored is not null) operations.Add(UmbracoPatchOperation.Replace(UmbracoPatchPaths.BlockValue(block.Property.Alias, block.PropertyCulture, block.BlockKey, property.Alias, culture, propertySegment: null, blockValueSegment: null, settings: false, inRichText: block.InRichText), value));
                    else operations.Add(UmbracoPatchOperation.Add(UmbracoPatchPaths.BlockValueAppend(block.Property.Alias, block.PropertyCulture, block.BlockKey, propertySegment: null, settings: false, inRichText: block.InRichText), new JsonObject
                    {
                        ["alias"] = property.Alias,
                        ["culture"] = culture,
                        ["segment"] = null,
                        ["editorAlias"] = types.ShapeOf(property)?.EditorAlias,
                        ["value"] = value.DeepClone()
                    }));
                }
                else operations.Add(value is null ? UmbracoPatchOperation.AddValue(property.Alias, culture, segment: null, value: null) : UmbracoPatchOperation.SetValue(property.Alias, culture, segment: null, value, stored is not null));
                // Before is null when the stored value was empty, so a change from an empty string
                // to a value is recorded the same way as a change from nothing.
                writes.Add(new UmbracoFieldWrite(property.Alias, property.Id, before, value?.ToJsonString()));
            }
        }
        return new UmbracoWritePlan(operations, writes);
    }

    /// <summary>The stored value for one property in the target's snapshot, in the locale when the property varies by culture, or null when there is none.</summary>
    public static JsonElement? StoredOf(UmbracoWriteTarget target, UmbracoPropertyInfo property, string? locale)
    {
        // The culture is chosen here the same way Plan chooses it, so the value read back is the
        // one the operation will touch; only the segmentless value is matched.
        var culture = property.VariesByCulture ? locale : null;
        foreach (var value in target.ViewItem.Snapshot.Values)
            if (string.Equals(value.Alias, property.Alias, StringComparison.OrdinalIgnoreCase)
                && string.Equals(value.Culture, culture, StringComparison.OrdinalIgnoreCase)
                && value.Segment is null) return value.Value;
        return null;
    }

    /// <summary>The store of the first reference in a reference-valued field value that names a different store than this save is writing to, or null when every one names this store — or the value holds no reference at all.</summary>
    internal static string? ForeignStore(string? canonical, string storeId)
    {
        if (string.IsNullOrEmpty(canonical)) return null;
        // Every occurrence of the prefix is tried, so a foreign reference placed after a reference
        // to this store is still found.
        for (var at = canonical.IndexOf("ixrovik:", StringComparison.Ordinal);
             at >= 0;
             at = canonical.IndexOf("ixrovik:", at + 1, StringComparison.Ordinal))
        {
            // The token ends at whitespace, a quote, a markup bracket, a fragment or query mark,
            // or a backslash. In <a href="ixrovik:x">, for example, it stops at the closing quote.
            var end = at;
            while (end < canonical.Length && !char.IsWhiteSpace(canonical[end]) && canonical[end] is not ('"' or '#' or '\'' or '<' or '>' or '?' or '\\')) end++;
            // A candidate that does not parse is skipped, and the search continues from the next
            // character.
            if (Ixrovik.Content.Contracts.ContentReferenceValue.TryParse(canonical[at..end], out var reference) && !string.Equals(reference.Store, storeId, StringComparison.Ordinal))
                return reference.Store;
        }
        return null;
    }

    /// <summary>A stored value that carries nothing: JSON null, an empty string or an empty array.</summary>
    internal static bool IsEmpty(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => true,
        JsonValueKind.String => value.GetString()!.Length == 0,
        JsonValueKind.Array => value.GetArrayLength() == 0,
        _ => false,
    };

    /// <summary>
    /// Cleared follows After alone, so a removal is still flagged even when Before was null.
    /// </summary>
    public static IEnumerable<ChangeFieldValue> AsChanges(IReadOnlyList<UmbracoFieldWrite> writes)
        => writes.Select(w => new ChangeFieldValue(w.FieldId, Spelled(w.Before), Spelled(w.After), removed: w.After is null));

    /// <summary>
    /// Back to the spelling a field read returns: a JSON string is unwrapped to its text; anything else, or anything that is not JSON, is returned as it is.
    /// </summary>
    private static string? Spelled(string? json)
    {
        if (json is null) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // A JSON string such as "abc" in quotes comes back as abc; numbers, objects and arrays
            // keep their JSON text.
            return document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString() : json;
        }
        catch (JsonException) { return json; }
    }
}
