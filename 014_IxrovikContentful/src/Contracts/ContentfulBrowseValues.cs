using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

/// <summary>Field values read from a Contentful store's entry and asset snapshots, refusing any read the snapshot scope does not vouch.</summary>
public sealed class ContentfulBrowseValues
{
    private readonly ContentfulSnapshotScope _scope;

    private ContentfulBrowseValues(ContentfulSnapshotScope scope)
    {
        _scope = scope;
    }

    /// <summary>The browse values that refuse a personalised service store's faulted snapshot.</summary>
    public static ContentfulBrowseValues OfServiceSnapshot()
    {
        return new ContentfulBrowseValues(ContentfulSnapshotScope.Service);
    }

    /// <summary>The browse values over a person projection snapshot.</summary>
    public static ContentfulBrowseValues OfPersonProjection()
    {
        return new ContentfulBrowseValues(ContentfulSnapshotScope.Person);
    }

    /// <summary>The snapshot scope this value vouches.</summary>
    public ContentfulSnapshotScope Scope => _scope;

    internal FieldValue FieldValueOf(
        IContentfulPilotEntries entries,
        IContentAccess access,
        TimeProvider time,
        ContentRef reference,
        string fieldName)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return null;
        }

        // Entry first; only when the entry gates refuse does the same reference get tried as an
        // asset, so an id served as an entry never reaches the asset rows.
        var served = Served(entries, access, time, reference);
        if (served is null)
        {
            var medium = ServedMedium(entries, access, time, reference);
            return medium?.Rows(entries, reference.Locale).FirstOrDefault(row =>
                string.Equals(row.Name, fieldName, StringComparison.Ordinal));
        }

        var field = served.Entry.ContentType.Fields.FirstOrDefault(candidate =>
            Listed(candidate) && string.Equals(candidate.Id, fieldName, StringComparison.Ordinal));
        // Single holds because exactly one field is passed in and Rows yields one row per given
        // field.
        return field is null ? null : served.Rows(entries, reference.Locale, [field]).Single();
    }

    internal FieldValue FieldValueById(
        IContentfulPilotEntries entries,
        IContentAccess access,
        TimeProvider time,
        ContentRef reference,
        Guid fieldId)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (fieldId == Guid.Empty)
        {
            return null;
        }

        var served = Served(entries, access, time, reference);
        if (served is null)
        {
            var medium = ServedMedium(entries, access, time, reference);
            return medium?.Rows(entries, reference.Locale).FirstOrDefault(row => row.FieldId == fieldId);
        }

        var typeId = served.Entry.ContentType.Sys.Id;
        // Unlisted fields, whether omitted or disabled, are skipped, so asking for one by id
        // returns null just as an unknown id does.
        var field = served.Entry.ContentType.Fields.FirstOrDefault(candidate =>
            Listed(candidate) && ContentfulIds.TemplateField(typeId, candidate.Id) == fieldId);
        return field is null ? null : served.Rows(entries, reference.Locale, [field]).Single();
    }

    internal IReadOnlyList<FieldValue> FieldsOf(
        IContentfulPilotEntries entries,
        IContentAccess access,
        TimeProvider time,
        ContentRef reference,
        ContentFieldListing listing)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(listing);

        IReadOnlyList<FieldValue> rows;
        var served = Served(entries, access, time, reference);
        if (served is not null)
        {
            rows = served.Rows(entries, reference.Locale, served.Entry.ContentType.Fields
                .Where(Listed)
                .ToList(),
                listing.IncludeNativeValues);
        }
        else
        {
            var medium = ServedMedium(entries, access, time, reference);
            if (medium is null)
            {
                // Null, not an empty list, marks a reference served by neither entry nor asset, so
                // callers can tell it apart from a served item with no rows.
                return null;
            }

            rows = medium.Rows(entries, reference.Locale, listing.IncludeNativeValues);
        }

        return listing.Apply(rows);
    }

    /// <summary>The entry snapshot's value set for a reference this store serves, past every gate, or null.</summary>
    private ServedEntry Served(
        IContentfulPilotEntries entries,
        IContentAccess access,
        TimeProvider time,
        ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(time);

        // The gates run in order and each returns null, so the callers then try the asset path or
        // return null themselves.
        if (ContentLookupLocales.IsAsStored(reference))
        {
            return null;
        }

        if (!StringComparer.Ordinal.Equals(reference.StoreId, entries.StoreId))
        {
            return null;
        }

        // An empty or invariant locale is refused because values are served per locale and
        // fallback needs a starting locale.
        if (string.IsNullOrWhiteSpace(reference.Locale) || ContentLocales.IsInvariant(reference.Locale))
        {
            return null;
        }

        var present = entries.Find(reference.ItemId);
        if (present is null)
        {
            return null;
        }

        // Access is checked only after the entry is found, so an unknown item and a forbidden one
        // both give null.
        if (!access.MayRead(reference))
        {
            return null;
        }

        var read = entries.ValueRead(reference.ItemId);
        if (read is null || !Vouched(read, entries.ChangeTrackingInterval, time.GetUtcNow()))
        {
            return null;
        }

        // A value set written for a different content type than the entry now has is refused, so
        // field ids are never matched against the wrong type.
        if (!StringComparer.Ordinal.Equals(read.Values.ContentTypeId, present.ContentType.Sys.Id))
        {
            return null;
        }

        return new ServedEntry(present, read.Values);
    }

    /// <summary>The asset snapshot's carried row for a medium reference this store serves, past the same gates as an entry, or null.</summary>
    private ServedAsset ServedMedium(
        IContentfulPilotEntries entries,
        IContentAccess access,
        TimeProvider time,
        ContentRef reference)
    {
        // Mirrors the entry gates so an asset reference is refused on the same store, locale,
        // access and freshness rules.
        if (ContentLookupLocales.IsAsStored(reference))
        {
            return null;
        }

        if (!StringComparer.Ordinal.Equals(reference.StoreId, entries.StoreId))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(reference.Locale) || ContentLocales.IsInvariant(reference.Locale))
        {
            return null;
        }

        var present = entries.FindAsset(reference.ItemId);
        if (present is null || !access.MayRead(reference))
        {
            return null;
        }

        var read = entries.AssetValueRead(reference.ItemId);
        if (read is null || !Vouched(read, entries.ChangeTrackingInterval, time.GetUtcNow()))
        {
            return null;
        }

        return new ServedAsset(present, read);
    }

    /// <summary>Whether an entry value read vouches now under this scope.</summary>
    internal bool Vouched(ContentfulValueRead read, TimeSpan? followInterval, DateTimeOffset nowUtc)
    {
        return Vouches(read.Origin, read.Values.Provenance, read.FollowFailed, read.OffClock,
            read.BehindSinceUtc, followInterval, nowUtc);
    }

    /// <summary>Whether an asset value read vouches now, by the same rule as an entry value read.</summary>
    internal bool Vouched(ContentfulAssetValueRead read, TimeSpan? followInterval, DateTimeOffset nowUtc)
    {
        return Vouches(read.Origin, read.Provenance, read.FollowFailed, read.OffClock, read.BehindSinceUtc,
            followInterval, nowUtc);
    }

    /// <summary>The one vouching decision for entry and asset reads: both the snapshot origin and the value provenance
    /// must be built, the origin of this scope; a person scope then vouches, an off-clock read does not, and otherwise
    /// either clock must cover the read.</summary>
    private bool Vouches(
        ContentfulSnapshotOrigin dataset,
        ContentfulValueProvenance values,
        bool followFailed,
        bool offClock,
        DateTimeOffset? behindSinceUtc,
        TimeSpan? followInterval,
        DateTimeOffset nowUtc)
    {
        // The snapshot must be built and belong to this instance's scope; a person-scope read
        // offered to a service-scope instance, or the reverse, never vouches.
        if (dataset is not { Scope: var scope, Source: ContentfulValueSource.Management } ||
            scope != _scope)
        {
            return false;
        }

        if (values is not { Source: ContentfulValueSource.Management })
        {
            return false;
        }

        // A person scope vouches on build state alone, with no off-clock or clock-coverage check.
        if (_scope is ContentfulSnapshotScope.Person)
        {
            return true;
        }

        if (offClock)
        {
            return false;
        }

        // Either the snapshot clock or the value acknowledgement clock is enough; both must fail
        // before the read is refused.
        return ContentfulClocks.SnapshotCovers(dataset, followFailed, behindSinceUtc, followInterval, nowUtc) ||
               ContentfulClocks.AcknowledgementCovers(values, behindSinceUtc, followInterval, nowUtc);
    }

    /// <summary>Whether a field is listed in the served type, not omitted and not disabled.</summary>
    internal static bool Listed(CdaContentTypeField field)
    {
        return !field.Omitted && !field.Disabled;
    }

    /// <summary>A field's storage locale: its own, or the default for a deliberately non-localized one.</summary>
    internal static string LocaleOf(CdaContentTypeField field, string locale, string defaultLocale)
    {
        return field.Localized ? locale : defaultLocale;
    }

    /// <summary>The value one field renders in a requested locale under fallback. A non-localized field reads the
    /// default locale only; a localized field whose own value holds nothing walks the locale fallback chain under a
    /// cycle guard, taking the first value that holds or is an explicit null, else keeps its own value.</summary>
    internal static (JsonElement Value, bool FromFallback) Shown(
        IContentfulPilotEntries entries,
        CdaContentTypeField field,
        string locale,
        Func<string, JsonElement> valueAt)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return Shown(field, locale, entries.DefaultLocale, entries.LocaleFallback, valueAt);
    }

    /// <summary>The rule's core, taking the default locale and the fallback chain function directly.</summary>
    internal static (JsonElement Value, bool FromFallback) Shown(
        CdaContentTypeField field,
        string locale,
        string defaultLocale,
        Func<string, string> fallbackOf,
        Func<string, JsonElement> valueAt)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(fallbackOf);
        ArgumentNullException.ThrowIfNull(valueAt);

        // A non-localized field always reads the default locale, whatever locale was asked for,
        // and never enters the fallback walk below.
        var stored = valueAt(field.Localized ? locale : defaultLocale);
        // Only an absent localized value falls back; a stored JSON null returns here as it stands,
        // with FromFallback false.
        if (Holds(stored) || !field.Localized || stored.ValueKind == JsonValueKind.Null)
        {
            return (stored, false);
        }

        // A declared-null value is an explicit translation, so it stands over any fallback value.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { locale };
        // The seen set, ignoring case, stops the walk at the first repeated locale, so a chain
        // such as de -> fr -> de ends after fr instead of looping; a null from the chain function
        // also ends it.
        for (var next = fallbackOf(locale); next is not null && seen.Add(next); next = fallbackOf(next))
        {
            var candidate = valueAt(next);
            if (Holds(candidate))
            {
                return (candidate, true);
            }

            // A fallback locale that declares null ends the walk with that null, so a later locale
            // in the chain is never consulted.
            if (candidate.ValueKind == JsonValueKind.Null)
            {
                return (candidate, true);
            }
        }

        // Nothing in the chain held or declared null, so the field's own absent value is returned,
        // not the last candidate tried.
        return (stored, false);
    }

    /// <summary>A value holds: present and not JSON null.</summary>
    internal static bool Holds(JsonElement value)
    {
        return value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;
    }

    /// <summary>One field row from its type field and its stored value through the canonical mapping, keyed by the template field id; a field the mapping does not cover is an error.</summary>
    internal static FieldValue Row(
        string storeId,
        string contentTypeId,
        CdaContentTypeField field,
        JsonElement stored,
        string storeSetReason = null)
    {
        var canonical = CanonicalFieldMapper.ToCanonical(field, stored, storeId);
        if (!canonical.IsCovered)
        {
            // Failing here rather than skipping keeps a served type from silently losing a field
            // whose kind the mapping cannot carry.
            throw new InvalidOperationException("Contentful field " + field.Id + " mapped to no carried kind: " + canonical.Reason);
        }

        var fieldValue = canonical.Value;
        // A read-only reason from the mapping wins over the store-set reason; the store-set one
        // applies only where the mapping gave none.
        var readOnlyReason = fieldValue.ReadOnlyReason ?? storeSetReason;

        return new FieldValue(fieldValue.Name, fieldValue.Kind, fieldValue.CanonicalValue, readOnlyReason,
            ContentfulIds.TemplateField(contentTypeId, field.Id), fieldValue.StoredOrder, fieldValue.NativeValue,
            MediaOf(fieldValue), fieldValue.Origin, SpellingOf(fieldValue.Kind));
    }

    /// <summary>A field row under fallback: the fallback value's row, carrying the read-only reason the field's own empty value would have where the two differ.</summary>
    internal static FieldValue ShownRow(
        string storeId,
        string contentTypeId,
        CdaContentTypeField field,
        JsonElement shown,
        bool fromFallback,
        string storeSetReason = null)
    {
        var authored = Row(storeId, contentTypeId, field, shown, storeSetReason);
        if (!fromFallback)
        {
            return authored;
        }

        // The row for the field's own absent value (default JsonElement) gives the read-only
        // reason the field would carry if nothing had been filled in from fallback.
        var own = Row(storeId, contentTypeId, field, default, storeSetReason);
        // Where both reasons agree, the fallback row is returned unchanged; otherwise only the
        // reason is swapped for the field's own.
        if (string.Equals(authored.ReadOnlyReason, own.ReadOnlyReason, StringComparison.Ordinal))
        {
            return authored;
        }

        return new FieldValue(authored.Name, authored.Kind, authored.CanonicalValue, own.ReadOnlyReason,
            authored.FieldId, authored.StoredOrder, authored.NativeValue, MediaOf(authored),
            authored.Origin, authored.RichTextSpelling);
    }

    /// <summary>A field row's rich-text spelling, set only for a rich-text kind.</summary>
    internal static ContentRichTextSpelling? SpellingOf(ContentFieldKind kind)
    {
        return kind is ContentFieldKind.RichText ? ContentRichTextSpelling.Markup : null;
    }

    /// <summary>The stored value as native text, or null where it is absent, JSON null or empty.</summary>
    internal static string NativeOf(JsonElement stored)
    {
        if (stored.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        var text = stored.ValueKind == JsonValueKind.String ? stored.GetString() : stored.GetRawText();
        // An empty string counts as no native value, the same as absent or JSON null.
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>A row's carried reference value, set only for the media and downloadable-file kinds.</summary>
    internal static ContentReferenceValue MediaOf(FieldValue row)
    {
        return row.Kind is ContentFieldKind.Image or ContentFieldKind.Attachment
            ? row.Reference
            : null;
    }

    private sealed record ServedAsset(ContentfulPilotAsset Asset, ContentfulAssetValueRead Read)
    {
        /// <summary>One field row per asset field through the asset field mapping, with the stored order of each field that carries a value and the native value only when asked.</summary>
        internal IReadOnlyList<FieldValue> Rows(IContentfulPilotEntries entries, string locale, bool native = false)
        {
            Dictionary<string, int> stored;
            using (var document = Read.Fields.Open())
            {
                stored = new Dictionary<string, int>(StringComparer.Ordinal);
                var ordinal = 0;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // TryAdd keeps the first ordinal for a repeated name, so each field's stored
                    // order is its first position in the document.
                    stored.TryAdd(property.Name, ordinal++);
                }

                // The fields are copied out as raw text and reparsed because the JsonNode
                // projection must outlive the pooled document closed at the end of this block.
                var fields = document.RootElement.GetRawText();
                var projected = ContentfulAssetFields.Rows(entries.StoreId, Asset.AssetSysId,
                    JsonNode.Parse(fields)!.AsObject(), locale,
                    native
                        ? EditingViewOptions.ForDisplay
                        : EditingViewOptions.Default);
                return projected.Select(row => new FieldValue(row.Name, row.Kind, row.CanonicalValue, row.ReadOnlyReason,
                    row.FieldId, row.CanonicalValue is not null &&
                                 stored.TryGetValue(row.Name, out var position)
                        ? position
                        : null,
                    native
                        ? row.NativeValue
                        : null, ContentfulBrowseValues.MediaOf(row))).ToList();
            }
        }
    }

    private sealed record ServedEntry(ContentfulPilotEntry Entry, ContentfulEntryValues Values)
    {
        /// <summary>One row per given field, in the given order, each resolved at the serving locale through the fallback rule.</summary>
        internal IReadOnlyList<FieldValue> Rows(
            IContentfulPilotEntries entries,
            string locale,
            IReadOnlyList<CdaContentTypeField> fields,
            bool native = false)
        {
            // Store-set links are looked up once per call and keyed by field id; a field absent
            // from the map passes a null reason.
            var storeSetColumn = ContentfulOwnership.StoreSetLinks(Entry.ContentType, entries);
            using (var document = Values.Fields.Open())
            {
                var stored = new Dictionary<string, int>(StringComparer.Ordinal);
                var ordinal = 0;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    stored.TryAdd(property.Name, ordinal++);
                }

                var projected = new List<FieldValue>(fields.Count);
                foreach (var field in fields)
                {
                    var (shown, fromFallback) = ContentfulBrowseValues.Shown(entries, field, locale,
                        code => ValueIn(document.RootElement, field.Id, code));
                    var fieldValue = ContentfulBrowseValues.ShownRow(entries.StoreId, Entry.ContentType.Sys.Id,
                        field, shown, fromFallback, storeSetColumn.GetValueOrDefault(field.Id));
                    projected.Add(new FieldValue(fieldValue.Name, fieldValue.Kind, fieldValue.CanonicalValue,
                        fieldValue.ReadOnlyReason, fieldValue.FieldId,
                        ContentfulBrowseValues.Holds(shown) && !fromFallback &&
                        stored.TryGetValue(field.Id, out var position)
                            ? position
                            : null,
                        native
                            ? ContentfulBrowseValues.NativeOf(shown)
                            : null, ContentfulBrowseValues.MediaOf(fieldValue), richTextSpelling: fieldValue.RichTextSpelling));
                }

                return projected;
            }
        }

        private static JsonElement ValueIn(JsonElement fields, string fieldId, string locale)
        {
            // A field whose value is not an object keyed by locale, or lacks the locale, reads as
            // absent (Undefined), which the fallback rule treats as nothing stored.
            return fields.TryGetProperty(fieldId, out var byLocale) && byLocale.ValueKind == JsonValueKind.Object &&
                   byLocale.TryGetProperty(locale, out var value)
                ? value
                : default;
        }
    }
}
