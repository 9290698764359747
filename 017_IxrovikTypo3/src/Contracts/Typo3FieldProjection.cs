using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Typo3.Codecs;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Turns a coordinate's stored data into Ixrovik's own language. This is
/// where TYPO3 stops: everything downstream speaks
/// <see cref="FieldValue"/> and <see cref="ContentReferenceValue"/>.
/// </summary>
internal static class Typo3FieldProjection
{
    /// <summary>See <see cref="Typo3FieldKinds.RawHtmlReason"/>.</summary>
    internal const string HiddenReason = "TYPO3 does not show this field to your backend user (an exclude field your groups give no right to, or a field for administrators only), so Ixrovik neither shows nor changes it. Ask a TYPO3 administrator for the right, or edit it in TYPO3.";

    /// <summary>
    /// A column as the backend shows it — its fields TYPO3 permits its
    /// user to see, read.
    /// </summary>
    public static IReadOnlyList<FieldValue> FieldsOf(CoordinateAnswer coordinate, Typo3TypeInfo type, Typo3StoreReads reads, bool includeNative = false, bool includeOrigin = false, bool storedOrder = false)
    {
        // Hidden fields are dropped here, not shown with HiddenReason; FieldOf itself never
        // filters.
        return type.Fields
            .Where(field => !IsHidden(coordinate, field.Name))
            .Select(field => FieldOf(coordinate, field, reads, includeNative, includeOrigin, storedOrder))
            .ToArray();
    }

    /// <summary>
    /// A field of the column exactly as <see cref="FieldsOf"/> would show it,
    /// or <see langword="null"/> when TYPO3 hides the field from this user.
    /// </summary>
    public static FieldValue? ShownFieldOf(CoordinateAnswer coordinate, Typo3FieldDefinition field, Typo3StoreReads reads)
    {
        // Same filter as FieldsOf, for a single field.
        return IsHidden(coordinate, field.Name) ? null : FieldOf(coordinate, field, reads);
    }

    /// <summary>
    /// Whether TYPO3 hides <paramref name="field"/> from this user — an
    /// exclude field without a right, or one for administrators only, as
    /// the connector states it. An answer without read-only fields hides
    /// nothing.
    /// </summary>
    internal static bool IsHidden(CoordinateAnswer coordinate, string field)
    {
        // Other read-only reasons leave the field shown; only these two names hide it.
        return coordinate.ReadOnlyFields is { } readOnly
            && readOnly.TryGetValue(field, out string? reason)
            && reason is "field-excluded" or "field-admin-only";
    }

    /// <summary>
    /// One column field of the coordinate: its raw value, codec-read to a
    /// canonical form, and its read-only sentence: the field's own reason,
    /// then the connector's per-field reason, then the codec's refusal,
    /// then a shared field in a translation, then the record's own reason.
    /// </summary>
    public static FieldValue FieldOf(CoordinateAnswer coordinate, Typo3FieldDefinition field, Typo3StoreReads reads, bool includeNative = false, bool includeOrigin = false, bool storedOrder = false)
    {
        // Inherits only when the translation's answer actually carries a shared value for the
        // field; otherwise the row's own value is read.
        bool sharedInherited = field.Shared && coordinate.Language > 0 && coordinate.Shared?.ContainsKey(field.Name) == true;
        // A shared field of a record in another language is read from the
        // default language's values.
        JsonElement? value = !sharedInherited
            ? coordinate.Fields != null && coordinate.Fields.TryGetValue(field.Name, out JsonElement rowValue)
                ? rowValue
                : null
            : coordinate.Shared![field.Name];
        IReadOnlyList<string>? sourceItems = coordinate.Relations is { } relations && relations.TryGetValue(field.Name, out IReadOnlyList<string>? items)
            ? items
            : null;

        Typo3ValueRead reading = Typo3ValueCodec.Read(
            field,
            value,
            sourceItems,
            reads.StoreId,
            reads.Bound,
            FilesOf(coordinate, field.Name));
        // The first non-null wins, so a field's own reason hides a connector reason, and a
        // record-level reason applies only when no field-level one exists.
        string? readOnlyReason = field.ReadOnlyReason ?? PersonReason(coordinate, field.Name)
            ?? reading.Refusal
            ?? (sharedInherited || (field.Shared && coordinate.Language > 0)
                // A shared field's value lives only in the default language;
                // editing it in a translation would make the two disagree.
                ? "TYPO3 shares this field across languages: it shows the default language's value. Change it in the default language."
                : null)
            ?? CoordinateReason(coordinate);
        // An uncovered reading yields no canonical value, even if the codec produced one.
        string? canonical = reading.IsCovered ? reading.Canonical : null;
        string? native = value is { } raw ? Typo3ValueCodec.Native(raw) : null;
        if (field.Kind == ContentFieldKind.Unknown)
        {
            // An unknown kind shows TYPO3's own value; an empty one is none.
            canonical = string.IsNullOrEmpty(native) ? null : native;
        }

        // Empty: no canonical value, or for an uncovered field no native
        // value and no related items.
        bool empty = reading.IsCovered
            ? string.IsNullOrEmpty(canonical)
            : string.IsNullOrEmpty(native) && (sourceItems is null || sourceItems.Count == 0);
        // Whether the field holds anything: related items, or a value that
        // is neither null nor an empty string.
        bool referenceWithItems = sourceItems is not null && sourceItems.Count > 0 || value is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } nonNull && (nonNull.ValueKind != JsonValueKind.String || nonNull.GetString()!.Length != 0);
        // In stored order, a field holding something is placed by its name's
        // position among the coordinate's fields.
        int? addAt = !storedOrder || !referenceWithItems || coordinate.Fields is not { } fieldNames
            ? null
            : fieldNames.Keys.Order(StringComparer.Ordinal).ToList().IndexOf(field.Name) is var at && at >= 0
                ? at
                : null;
        return new FieldValue(
            field.Name,
            field.Kind,
            canonical,
            readOnlyReason,
            field.FieldId,
            addAt,
            nativeValue: includeNative && !empty ? native : null,
            media: MediaOf(field, canonical),
            origin: includeOrigin ? empty ? FieldValueOrigin.None : sharedInherited ? FieldValueOrigin.OtherLocale : FieldValueOrigin.Own : null,
            richTextSpelling: field.Kind == ContentFieldKind.RichText ? ContentRichTextSpelling.Markup : null);
    }

    /// <summary>
    /// The read-only sentence the whole record carries: the connector's
    /// reason for the record, or the missing edit right; null when the
    /// record is editable.
    /// </summary>
    internal static string? CoordinateReason(CoordinateAnswer coordinate)
    {
        // With no connector reason, only an explicit Edit of true makes the record editable; a
        // missing Access counts as no right.
        return coordinate.ReadOnly?.Reason is "table-not-versioned"
            ? "TYPO3 does not keep this record's table in workspaces, so a change would be live at once; Ixrovik edits TYPO3 only inside the workspace. Edit it in TYPO3."
            : coordinate.ReadOnly?.Reason is "restriction-broken"
            ? "This content element is of a type its column no longer allows, so it is kept read-only; move it out of the column, or change it in TYPO3."
            : !string.IsNullOrEmpty(coordinate.ReadOnly?.Reason)
            ? Typo3FieldKinds.ReasonOfName(coordinate.ReadOnly!.Reason!)
            : coordinate.Access is { Edit: true }
                ? null
                : "Your TYPO3 backend user may read this item but not change it in this language; ask a TYPO3 administrator for the rights, or edit it in TYPO3.";
    }

    /// <summary>
    /// The refusal for a field TYPO3 hides from this user (exclude field,
    /// admin field), or for one the connector otherwise states read-only —
    /// null for an ordinary editable field.
    /// </summary>
    internal static string? PersonReason(CoordinateAnswer coordinate, string field)
    {
        // The hiding check comes first so the two hiding reasons get HiddenReason and never pass
        // through ReasonOfName.
        return IsHidden(coordinate, field)
            ? HiddenReason
            : coordinate.ReadOnlyFields is { } readOnly && readOnly.TryGetValue(field, out string? reason)
                ? Typo3FieldKinds.ReasonOfName(reason)
                : null;
    }

    /// <summary>
    /// The files of a column's field — the coordinate's <c>files</c> map,
    /// or null when the answer carries none for the field.
    /// </summary>
    internal static IReadOnlyList<FileReference>? FilesOf(CoordinateAnswer coordinate, string field)
    {
        return coordinate.Files is { } all && all.TryGetValue(field, out IReadOnlyList<FileReference>? files)
            ? files
            : null;
    }

    /// <summary>
    /// The asset a file field's canonical value names: an image's asset,
    /// or a single file's attachment; null for other kinds.
    /// </summary>
    private static ContentReferenceValue? MediaOf(Typo3FieldDefinition field, string? canonical)
    {
        // A canonical value that fails to parse gives no media rather than throwing.
        return canonical is null
            ? null
            : field.Kind switch
            {
                ContentFieldKind.Image => CanonicalFieldValues.TryParseImage(canonical, out CanonicalImage? parsed) ? parsed?.Asset : null,
                ContentFieldKind.Attachment => CanonicalFieldValues.TryParseAttachment(canonical, out ContentReferenceValue? attachment) ? attachment : null,
                _ => null,
            };
    }
}
