/*
 * Applies a patch of edited field values to one Contentful entry's `fields` JSON (field id →
 * locale → value), and checks entry links before and after a write. Item ids in a patch are first
 * rewritten into this store's reference format. Each value is then mapped to Contentful JSON and
 * written into the locale's cell, or removed or explicitly nulled. Any step that cannot be
 * represented returns a `Rejected` outcome, and null means success. Static helpers record, per
 * field and locale, whether a cell held a value, an explicit null or nothing, and what fallback
 * locales showed, so a caller can compare those records against a later `fields` object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Content;
using Ixrovik.Contentful.Mapping.RichText;
using Ixrovik.FieldSerializers;

namespace Ixrovik.Contentful.Contracts;

// Applies typed edits to the fields of one Contentful entry.
internal sealed class ContentfulFieldPatches
{
    /// <summary>
    /// Supplies the store id, default locale, locale fallback chain and the entry, asset and type
    /// lookups used throughout.
    /// </summary>
    private readonly IContentfulPilotEntries _entries;
    /// <summary>
    /// Asked for read permission before an item id is turned into a reference; an id that may not
    /// be read is left as typed.
    /// </summary>
    private readonly IContentAccess _access;

    public ContentfulFieldPatches(IContentfulPilotEntries entries, IContentAccess access)
    {
        // Both dependencies are required up front, so no method here needs to null-check them.
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    /// <summary>
    /// Same as the overload below, using the content type of the given entry.
    /// </summary>
    internal MutationOutcome.Rejected? Apply(ContentfulPilotEntry entry, JsonObject fields,
        FieldPatch patch, string? locale, JsonObject? undo)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Apply(entry.ContentType, fields, patch, locale, undo);
    }

    // Apply one edit to the stored representation. Returns a rejection outcome
    // when the editor cannot represent what is there, rather than writing it
    // in a shape Contentful's editor would reject.
    internal MutationOutcome.Rejected? Apply(CdaContentType type, JsonObject fields,
        FieldPatch patch, string? locale, JsonObject? undo)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(patch);

        // Fields are written one at a time into `fields`, so when a later field is rejected the
        // writes for earlier fields are already in place.
        foreach (var name in patch.TouchedFields)
        {
            // Omitted or disabled fields count as unknown and reject the whole patch.
            var field = type.Fields.FirstOrDefault(x => string.Equals(x.Id, name, StringComparison.Ordinal)
                && !x.Omitted && !x.Disabled);
            if (field is null)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    $"'{name}' is not a field of '{type.Sys.Id}'.",
                    new[] { new FieldRejection(name, "No such field.") });
            }

            // A touched field without a value leaves `value` null, which passes through the
            // coordinate conversion unchanged.
            patch.TryGetValue(name, out var value);
            value = FromOwnCoordinate(field, value, locale);
            // Non-localized fields always use the store's default locale, whatever locale the
            // patch names.
            var contentfulLocale = LocaleOf(field, locale);
            var existing = Value(fields, field.Id, contentfulLocale);

            // A value this editor holds but cannot write back in full is left exactly as
            // it is, however it was changed around it. Rewriting it anyway would silently
            // delete whatever cannot be expressed.
            var canonical = CanonicalFieldMapper.ToCanonical(field, existing, _entries.StoreId);
            // Only a value the mapper recognises but marks as not writable blocks the edit;
            // uncovered values are overwritten normally.
            if (canonical.IsCovered && !canonical.Value.CanWrite)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Structural,
                    $"'{name}' holds a value this editor cannot represent, so it was not rewritten.",
                    new[] { new FieldRejection(name, canonical.Value.ReadOnlyReason) });
            }

            JsonNode? node;
            try
            {
                // A rich-text value the mapper cannot express becomes a structural rejection; a
                // malformed value becomes a validation rejection.
                node = CanonicalFieldMapper.ToContentful(field, value, _entries.StoreId);
            }
            catch (RichTextNotRepresentableException ex)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Structural,
                    ex.Message,
                    new[] { new FieldRejection(name, ex.Message) });
            }
            catch (FormatException ex)
            {
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    ex.Message,
                    new[] { new FieldRejection(name, ex.Message) });
            }

            // Keep what was there, in the shape the mapper expects back.
            if (undo is not null)
            {
                // The undo snapshot is stored as { locale: oldValue } under the field id,
                // replacing any earlier snapshot for that field. An absent cell and an explicit
                // null both become null here.
                var saved = new JsonObject();
                saved[contentfulLocale] = existing.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? null
                    : JsonNode.Parse(existing.GetRawText());
                undo[field.Id] = saved;
            }

            // This special handling applies only to localized entry-link fields in a non-default
            // locale; the locale comparison ignores case.
            if (field.Localized && IsEntryLinkField(field)
                && !string.Equals(contentfulLocale, _entries.DefaultLocale, StringComparison.OrdinalIgnoreCase))
            {
                // A single entry link cleared outside the default locale is written as an explicit
                // null rather than removed.
                if (field.Type == "Link" && node is null)
                {
                    // An empty one-to-one link outside the default locale is kept as an explicit null.
                    SetNull(fields, field.Id, contentfulLocale);
                    continue;
                }

                // A link list counts as emptied when the mapper returns either null or an empty
                // array.
                var many = field.Type == "Array"
                    && (node is null || node is JsonArray { Count: 0 });

                if (many)
                {
                    // Contentful keeps no empty list for one locale: emptying it removes the cell,
                    // and the page would show a fallback locale's links again.
                    Set(fields, field.Id, contentfulLocale, null);

                    // The cell has already been removed from `fields` before this check, so a
                    // rejection leaves `fields` without it.
                    var fallback = FallbackLinks(fields, field.Id, contentfulLocale);
                    if (fallback is null)
                        continue;

                    // The message uses the field's display name and falls back to its id when the
                    // name is blank.
                    var cma = string.IsNullOrWhiteSpace(field.Name) ? field.Id : field.Name;
                    var message = $"'{cma}' cannot be emptied in {contentfulLocale}: Contentful keeps no empty list for one language, " +
                        $"so the page would show {fallback}'s links here again. Nothing was saved.";
                    return new MutationOutcome.Rejected(
                        MutationOutcome.RejectionKind.Validation,
                        message,
                        new[] { new FieldRejection(field.Id, message) });
                }

                // A non-empty link value in a non-default locale is written like any other field.
                Set(fields, field.Id, contentfulLocale, node);
                continue;
            }

            // `Set` removes the cell when the mapped node is null, so a cleared value leaves no
            // cell at all.
            Set(fields, field.Id, contentfulLocale, node);
        }

        return null;
    }

    // Places every item id that the edit's values name, before any write.
    internal Task PlaceTargetsAsync(FieldPatch patch, CancellationToken cancellationToken)
    {
        // Every touched value is split on '|', and each non-empty GUID is collected. For example,
        // "a1… | b2…" yields two ids, while text that is not a GUID is skipped. All ids go to a
        // single `PlaceAsync` call, which is skipped when none are found.
        ArgumentNullException.ThrowIfNull(patch);

        var names = new HashSet<Guid>();
        foreach (var name in patch.TouchedFields)
        {
            if (!patch.TryGetValue(name, out var value) || string.IsNullOrWhiteSpace(value))
                continue;

            foreach (var text in value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Guid.TryParse(text, out var id) && id != Guid.Empty)
                    names.Add(id);
        }

        return names.Count == 0 ? Task.CompletedTask : _entries.PlaceAsync(names, cancellationToken);
    }

    // A link field may restrict which content types it links: reject a write that adds
    // a link to an entry of another type, before anything is saved.
    internal async Task<MutationOutcome.Rejected?> RefuseDisallowedLinksAsync(CdaContentType type,
        JsonObject before, JsonObject after, FieldPatch patch, string? locale, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(patch);

        foreach (var name in patch.TouchedFields)
        {
            // Only entry-link fields that are not omitted are checked here; disabled fields are
            // not excluded.
            var field = type.Fields.FirstOrDefault(x => string.Equals(x.Id, name, StringComparison.Ordinal)
                && !x.Omitted && IsEntryLinkField(x));
            if (field is null)
                continue;

            var allowed = SlotModel.LinkContentTypes(field, StringComparer.Ordinal);
            // An empty allowed-type set means the field puts no restriction on what it may link.
            if (allowed.Count == 0)
                continue;

            var contentfulLocale = LocaleOf(field, locale);
            var held = LinkedEntryIds(before[field.Id]?[contentfulLocale]);
            // Only links present after the write and absent before it are checked, so existing
            // links of a disallowed type are tolerated.
            var added = LinkedEntryIds(after[field.Id]?[contentfulLocale]).Where(id => !held.Contains(id)).ToList();
            if (added.Count == 0)
                continue;

            // The new targets are placed first so that `Find` can resolve them.
            await _entries.PlaceAsync(added, cancellationToken).ConfigureAwait(false);

            foreach (var id in added)
            {
                var linked = _entries.Find(id);
                // A linked id that cannot be found is let through; only a found entry of a type
                // outside the set rejects the write.
                if (linked is null || allowed.Contains(linked.ContentType.Sys.Id))
                    continue;

                var cma = string.IsNullOrWhiteSpace(field.Name) ? field.Id : field.Name;
                var message = $"'{cma}' may link only entries of type {TypeNames(allowed)}; " +
                    $"'{linked.Name}' is a {TypeName(linked.ContentType)}. Nothing was saved.";
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    message,
                    new[] { new FieldRejection(field.Id, message) });
            }
        }

        return null;
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`: true for a single entry link, or for an array whose
    /// items are entry links.
    /// </summary>
    private static bool IsEntryLinkField(CdaContentTypeField field) =>
        field.Type == "Link" && field.LinkType == "Entry"
            || field.Type == "Array" && field.Items is { Type: "Link", LinkType: "Entry" };

    /// <summary>
    /// Types are listed in ordinal id order; an id with no known type is shown quoted as it is.
    /// </summary>
    private string TypeNames(IEnumerable<string> typeIds) =>
        string.Join(", ", typeIds.OrderBy(id => id, StringComparer.Ordinal)
            .Select(id => _entries.FindType(id) is { } type ? TypeName(type) : "'" + id + "'"));

    private static string TypeName(CdaContentType type) =>
        "'" + (string.IsNullOrWhiteSpace(type.Name) ? type.Sys.Id : type.Name) + "'";

    // Every entry link anywhere in a JSON fragment, found by walking the whole node.
    internal static IReadOnlyCollection<Guid> LinkedEntryIds(JsonNode? fields)
    {
        var ids = new HashSet<Guid>();
        CollectLinks(fields, ids);
        return ids;
    }

    /// <summary>
    /// Recurses into every object and array, including the `sys` object itself, so links nested at
    /// any depth, for example in rich text, are found. Each `sys` field must be a JSON string, or
    /// the node is not treated as a link; a non-string value is skipped instead of throwing. The
    /// HashSet collapses duplicate links into one id.
    /// </summary>
    private static void CollectLinks(JsonNode? node, HashSet<Guid> ids)
    {
        if (node is JsonObject obj)
        {
            if (obj["sys"] is JsonObject sys
                && sys["type"]?.GetValueKind() == JsonValueKind.String && (string?)sys["type"] == "Link"
                && sys["linkType"]?.GetValueKind() == JsonValueKind.String && (string?)sys["linkType"] == "Entry"
                && sys["id"]?.GetValueKind() == JsonValueKind.String)
            {
                var id = (string?)sys["id"];
                if (!string.IsNullOrEmpty(id))
                    ids.Add(ContentfulIds.Entry(id));
            }

            foreach (var (_, child) in obj)
                CollectLinks(child, ids);
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
                CollectLinks(item, ids);
        }
    }

    /// <summary>
    /// Cloned so the element stays usable independently of the document it was parsed from.
    /// </summary>
    private static readonly JsonElement NullElement = JsonDocument.Parse("null").RootElement.Clone();

    /// <summary>
    /// For localized fields the caller must pass a locale; the null-forgiving operator passes a
    /// null through unchecked.
    /// </summary>
    internal string LocaleOf(CdaContentTypeField definition, string? locale) =>
        definition.Localized ? locale! : _entries.DefaultLocale;

    // What is there now, for undo. Returns an Undefined element when the field holds
    // nothing for that locale, and an explicit null element when it holds an explicit null.
    internal static JsonElement Value(JsonObject fields, string fieldId, string locale)
    {
        // `default(JsonElement)` has `ValueKind` `Undefined`, which marks an absent cell.
        if (fields[fieldId] is not JsonObject byLocale || !byLocale.TryGetPropertyValue(locale, out var node))
            return default;

        // The node is serialised and re-parsed, so the returned element is independent of later
        // changes to `fields`.
        return node is null
            ? NullElement
            : JsonDocument.Parse(node.ToJsonString()).RootElement.Clone();
    }

    // Returns the first fallback locale whose links the page would show once this
    // locale's list is emptied, or null when none would.
    private string? FallbackLinks(JsonObject fields, string fieldId, string locale)
    {
        // Follows the fallback chain; `seen` starts with the locale itself so a cycle such as de →
        // en → de stops instead of looping.
        var fallback = _entries.LocaleFallback(locale);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { locale };

        while (fallback is not null && seen.Add(fallback))
        {
            var links = fields[fieldId] is JsonObject byLocale && byLocale.TryGetPropertyValue(fallback, out var node)
                ? node
                : null;

            // Absent cells, explicit nulls and empty arrays are skipped. For example, with the
            // chain de-CH → de → en, where de has no cell and en holds one link, this returns
            // "en".
            if (links is not null && !(links is JsonArray selected && selected.Count == 0))
                return fallback;

            fallback = _entries.LocaleFallback(fallback);
        }

        return null;
    }

    // For every entry-link field in the record, whether each of its locales was left
    // holding a value, an explicit null, or nothing.
    internal static JsonObject? LeftStates(CdaContentType type, JsonObject record, JsonObject written)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(written);

        var result = new JsonObject();
        foreach (var (fieldId, value) in record)
        {
            // Record entries that are not per-locale objects are skipped, as are fields that are
            // not entry links.
            if (value is not JsonObject locales)
                continue;

            var field = type.Fields.FirstOrDefault(x => string.Equals(x.Id, fieldId, StringComparison.Ordinal));
            if (field is null || !IsEntryLinkField(field))
                continue;

            var states = new JsonObject();
            // Locales are taken from the record, but their states are read from `written`.
            foreach (var (locale, _) in locales)
                states[locale] = CellState(written, fieldId, locale);

            result[fieldId] = states;
        }

        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Returns one of three strings: "missing" (no cell), "null" (explicit null) or "value".
    /// </summary>
    internal static string CellState(JsonObject fields, string fieldId, string locale)
    {
        if (fields[fieldId] is not JsonObject byLocale || !byLocale.TryGetPropertyValue(locale, out var node))
            return "missing";

        return node is null ? "null" : "value";
    }

    // The first field with a cell that was recorded as null or missing and is now
    // the other of the two.
    internal static string? ChangedLeftCell(JsonObject? left, JsonObject fields)
    {
        if (left is null)
            return null;

        foreach (var fieldly in left)
        {
            var field = fieldly.Key;
            if (fieldly.Value is not JsonObject locales)
                continue;

            foreach (var locally in locales)
            {
                // Assumes each recorded state is a string value, as `LeftStates` writes it.
                string? fromRecord = locally.Value?.GetValue<string>();
                string fromFields = CellState(fields, field, locally.Key);
                // Only a switch between "null" and "missing" counts; a change to or from "value"
                // is ignored. For example, recorded "null" and now "missing" returns the field id.
                if (fromRecord is "null" or "missing" && fromFields is "null" or "missing"
                    && !string.Equals(fromRecord, fromFields, StringComparison.Ordinal))
                {
                    return fieldly.Key;
                }
            }
        }

        return null;
    }

    // What such a field shows in a locale through its fallbacks: the first value stored
    // in a fallback locale, null, or none from any of them.
    internal static string FallbackShown(JsonObject fields, string fieldId, string locale, Func<string, string?> fallbackOf)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { locale };
        // Unlike `FallbackLinks`, this stops at the first fallback that has a cell at all, even an
        // explicit null or an empty array.
        for (var current = fallbackOf(locale); current is not null && seen.Add(current); current = fallbackOf(current))
        {
            if (fields[fieldId] is JsonObject byLocale && byLocale.TryGetPropertyValue(current, out var node))
                return node is null ? "null" : node.ToJsonString();
        }

        return "none";
    }

    // What the fallbacks showed before the write, for every localized entry-link field in the
    // record and every locale that held no cell of its own in `before`.
    internal static JsonObject? FallbackShownBefore(CdaContentType type, JsonObject record, JsonObject before, Func<string, string?> fallbackOf)
    {
        var result = new JsonObject();
        foreach (var fieldly in record)
        {
            var fieldId = fieldly.Key;
            if (fieldly.Value is not JsonObject locales)
                continue;

            var field = type.Fields.FirstOrDefault(x => string.Equals(x.Id, fieldId, StringComparison.Ordinal));
            // Only localized entry-link fields are recorded, since fallbacks apply only to
            // localized cells.
            if (field is null || !field.Localized || !IsEntryLinkField(field))
                continue;

            var states = new JsonObject();
            foreach (var locally in locales)
            {
                var locale = locally.Key;
                // Locales that held their own cell before the write show that cell rather than a
                // fallback, so they are not recorded.
                if (before[fieldId] is JsonObject known && known.ContainsKey(locale))
                    continue;

                states[locale] = FallbackShown(before, fieldId, locale, fallbackOf);
            }

            if (states.Count > 0)
                result[fieldId] = states;
        }

        return result.Count == 0 ? null : result;
    }

    // The first field whose fallbacks now show something other than what was recorded.
    internal static string? ChangedFallback(JsonObject? shown, JsonObject fields, Func<string, string?> fallbackOf)
    {
        if (shown is null)
            return null;

        foreach (var fieldly in shown)
        {
            var field = fieldly.Key;
            if (fieldly.Value is not JsonObject locales)
                continue;

            foreach (var locally in locales)
            {
                var fromBefore = locally.Value?.GetValue<string>();
                // The fallback is recomputed on the current `fields` with the same fallback
                // function and compared ordinally with the recorded text.
                if (!string.Equals(FallbackShown(fields, field, locally.Key, fallbackOf), fromBefore, StringComparison.Ordinal))
                    return field;
            }
        }

        return null;
    }

    // Which cells the record touches that held an explicit null before it was applied.
    internal static JsonObject? StoredNulls(JsonObject record, JsonObject before)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(before);

        var result = new JsonObject();
        foreach (var field in record)
        {
            if (field.Value is not JsonObject locales)
                continue;

            var states = new JsonArray();
            foreach (var locale in locales)
            {
                // Only cells present as an explicit null count; an absent cell is not recorded.
                if (before[field.Key] is JsonObject known && known.TryGetPropertyValue(locale.Key, out var prior)
                    && prior is null)
                    states.Add(locale.Key);
            }

            if (states.Count > 0)
                result[field.Key] = states;
        }

        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Locale matching here is ordinal and case-sensitive, unlike the fallback lookups above.
    /// </summary>
    internal static bool IsStoredNull(JsonObject? nulls, string fieldId, string locale) =>
        nulls?[fieldId] is JsonArray set && set.Any(node => node is JsonValue value
            && value.TryGetValue<string>(out var text) && string.Equals(text, locale, StringComparison.Ordinal));

    private static void SetNull(JsonObject fields, string fieldId, string locale)
    {
        // A missing or non-object per-locale value is replaced by a new object before writing.
        if (fields[fieldId] is not JsonObject byLocale)
        {
            byLocale = new JsonObject();
            fields[fieldId] = byLocale;
        }

        byLocale[locale] = null;
    }

    private static void Set(JsonObject fields, string fieldId, string locale, JsonNode? value)
    {
        if (fields[fieldId] is not JsonObject byLocale)
        {
            byLocale = new JsonObject();
            fields[fieldId] = byLocale;
        }

        // A null value deletes the locale's cell, where `SetNull` writes an explicit null instead.
        if (value is null)
            byLocale.Remove(locale);
        else
            byLocale[locale] = value;
    }

    // Turns an item id into a content reference in this store's own coordinates. A
    // value that is already a reference, or names nothing in this store, passes through unchanged.
    private string FromOwnCoordinate(CdaContentTypeField definition, string? value, string locale)
    {
        // Checked in order: reference list, image, single reference. Any other field kind, and any
        // blank value, is returned unchanged.
        if (!string.IsNullOrWhiteSpace(value) && CanonicalFieldMapper.KindOf(definition) == ContentFieldKind.ReferenceList)
            return ListFromOwnCoordinates(definition, value!, locale);

        // An image may be an item id or image markup naming one by its mediaid.
        if (!string.IsNullOrWhiteSpace(value) && CanonicalFieldMapper.KindOf(definition) == ContentFieldKind.Image)
            return ImageFromOwnCoordinate(value!, locale);

        if (string.IsNullOrWhiteSpace(value) || CanonicalFieldMapper.KindOf(definition) != ContentFieldKind.Reference)
            return value;

        // Only a bare, non-empty GUID naming a known entry that may be read is converted; anything
        // else passes through as typed.
        if (ContentReferenceValue.LooksLikeReference(value) || !Guid.TryParse(value.Trim(), out var itemId) || itemId == Guid.Empty)
            return value;

        var entry = _entries.Find(itemId);
        if (entry is null)
            return value;

        var lookup = new ContentRef(_entries.StoreId, entry.ItemId, locale, VersionSelector.Unversioned);
        if (!_access.MayRead(lookup, subject: null))
            return value;

        return new ContentReferenceValue(_entries.StoreId, entry.EntrySysId, ContentReferenceKind.Entry).Format();
    }

    /// <summary>
    /// Matches a whole value consisting of one self-closing `&lt;image …/&gt;` tag with a
    /// double-quoted `mediaid` attribute, ignoring case and surrounding whitespace. The attribute's
    /// contents are captured as `id`.
    /// </summary>
    private static readonly Regex ImageMarkupMediaId = new(@"^\s*<image\b[^>]*?\bmediaid\s*=\s*""(?<id>[^""]*)""[^>]*/>\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private string ImageFromOwnCoordinate(string value, string locale)
    {
        var text = value.Trim();

        string guidText;
        // Markup that does not match the pattern is returned as it is.
        if (text.StartsWith("<", StringComparison.Ordinal))
        {
            var match = ImageMarkupMediaId.Match(text);
            if (!match.Success)
                return value;

            guidText = match.Groups["id"].Value;
        }
        else
        {
            // Already a reference or a JSON object: left as it is.
            if (ContentReferenceValue.LooksLikeReference(text) || text.StartsWith("{\"", StringComparison.Ordinal))
                return value;

            guidText = text;
        }

        // The id must name a known asset that may be read; otherwise the original text is kept.
        if (!Guid.TryParse(guidText.Trim(), out var itemId) || itemId == Guid.Empty)
            return value;

        var asset = _entries.FindAsset(itemId);
        if (asset is null)
            return value;

        var lookup = new ContentRef(_entries.StoreId, asset.ItemId, locale, VersionSelector.Unversioned);
        if (!_access.MayRead(lookup, subject: null))
            return value;

        return CanonicalFieldValues.FormatImage(new CanonicalImage(
            new ContentReferenceValue(_entries.StoreId, asset.AssetSysId, ContentReferenceKind.Asset)));
    }

    private string ListFromOwnCoordinates(CdaContentTypeField definition, string value, string locale)
    {
        var text = value.Trim();
        // A value already in JSON array form is left for the mapper.
        if (text.StartsWith("[", StringComparison.Ordinal))
            return value;

        var parts = text.Split('|',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return value;

        // Items are resolved as assets when the list's items link assets, and as entries
        // otherwise.
        var assetList = definition.Items?.LinkType == "Asset";
        var references = new List<ContentReferenceValue>(parts.Length);

        foreach (var part in parts)
        {
            // The conversion is all or nothing: one part that is not a GUID, is unknown or may not
            // be read returns the whole original value. For example, "id1 | id2" becomes two
            // references only when both ids resolve.
            if (!Guid.TryParse(part, out var itemId) || itemId == Guid.Empty)
                return value;

            string? sys;
            Guid key;
            if (assetList)
            {
                var asset = _entries.FindAsset(itemId);
                sys = asset?.AssetSysId;
                key = asset?.ItemId ?? Guid.Empty;
            }
            else
            {
                var entry = _entries.Find(itemId);
                sys = entry?.EntrySysId;
                key = entry?.ItemId ?? Guid.Empty;
            }

            if (sys is null)
                return value;

            var lookup = new ContentRef(_entries.StoreId, key, locale, VersionSelector.Unversioned);
            if (!_access.MayRead(lookup, subject: null))
                return value;

            references.Add(new ContentReferenceValue(_entries.StoreId, sys,
                assetList ? ContentReferenceKind.Asset : ContentReferenceKind.Entry));
        }

        return CanonicalFieldValues.FormatReferenceList(references);
    }
}
