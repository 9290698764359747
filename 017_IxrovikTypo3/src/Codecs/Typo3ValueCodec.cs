/*
 * Reads one TYPO3 record value into Ixrovik's canonical text, or into a Typo3ValueRead that
 * refuses it with a reason. Read dispatches on the field: file fields go to Typo3FileField,
 * references to References, and other kinds are parsed from the JSON value with the Whole, Text
 * and Native helpers, with rich text and links passed to their own readers. The bound callback
 * turns each record address into a block identifier, and a null from it refuses the value.
 * TargetsOf lists the records a value points at, sharing RecordsOf with Read for references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.FieldSerializers;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Codecs;

// Translates one TYPO3 record value to Ixrovik's canonical form. A value Ixrovik cannot certainly decode is refused and shown read-only.
internal static class Typo3ValueCodec
{
    /// <summary>
    /// UnboundTargetReason refuses a reference value as soon as bound gives null for one of its
    /// records; RelationShapeReason refuses one whose relation lines or list text cannot be parsed.
    /// </summary>
    internal const string UnboundTargetReason =
        "This value names a record Ixrovik does not show (its identity conflicts with another record's); the field is shown read-only.";
    internal const string RelationShapeReason =
        "This TYPO3 relation is not stored as a list of records; it is shown read-only. Edit it in TYPO3.";

    public static Typo3ValueRead Read(
        Typo3FieldDefinition field,
        JsonElement? value,
        IReadOnlyList<string> relations,
        string storeId,
        Func<RecordAddress, Guid?> bound,
        IReadOnlyList<FileReference> files = null)
    {
        ArgumentNullException.ThrowIfNull(field);
        // A missing element, an undefined one and JSON null all count as absent.
        bool absent = value is not { } raw || raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

        // File and reference fields are decided before the absence check, since their records can
        // come from files or relation lines even when value is absent.
        if (Typo3FieldKinds.IsFiles(field.Schema))
            return Typo3FileField.Read(field, files, storeId, bound);

        switch (field.Kind)
        {
            case ContentFieldKind.ReferenceList or ContentFieldKind.Reference:
                return References(field, value, relations, storeId, bound);
        }

        // Any other absent value reads as Empty, not as a refusal.
        if (absent)
            return Typo3ValueRead.Empty;

        // value is present here, so the default is never taken.
        JsonElement stored = value ?? default;
        switch (field.Kind)
        {
            case ContentFieldKind.Text or ContentFieldKind.MultilineText:
                {
                    string text = Text(stored);
                    if (text is null)
                        return Mismatch(field);
                    return text.Length == 0 ? Typo3ValueRead.Empty : Typo3ValueRead.Of(text);
                }
            case ContentFieldKind.RichText:
                {
                    string text = Text(stored);
                    if (text is null)
                        return Mismatch(field);
                    return text.Length == 0 ? Typo3ValueRead.Empty : Typo3RichText.Read(text, storeId, bound);
                }
            case ContentFieldKind.Boolean:
                {
                    long? whole = Whole(stored);
                    // Only 0 or 1, as a number, a decimal string or a JSON boolean, reads as a
                    // check box; 2 is refused with its own reason.
                    if (whole is not (0 or 1))
                        return Typo3ValueRead.Refused("This TYPO3 check box holds a value other than 0 or 1; it is shown read-only. Edit it in TYPO3.");
                    return Typo3ValueRead.Of(CanonicalFieldValues.Format(whole is 1));
                }
            case ContentFieldKind.Integer:
                {
                    long? whole = Whole(stored);
                    if (whole is not { } number)
                        return Mismatch(field);
                    return Typo3ValueRead.Of(CanonicalFieldValues.Format(number));
                }
            case ContentFieldKind.Number:
                {
                    // A numeric string is accepted as well as a JSON number; either way its text
                    // must pass TryParseNumber.
                    string text = stored.ValueKind == JsonValueKind.Number ? stored.GetRawText() : Text(stored);
                    if (text is null || !CanonicalFieldValues.TryParseNumber(text, out _))
                        return Mismatch(field);
                    // The number keeps its raw text.
                    return Typo3ValueRead.Of(text);
                }
            case ContentFieldKind.Date or ContentFieldKind.DateTime:
                return Moment(stored, field);
            case ContentFieldKind.Link:
                {
                    string link = Text(stored);
                    if (link is null)
                        return Mismatch(field);
                    return Typo3LinkField.Read(link, storeId, bound);
                }
            case ContentFieldKind.Json:
                // A structured table is kept whole, as its stored text or as its JSON text.
                return Typo3ValueRead.Of(stored.ValueKind == JsonValueKind.String ? stored.GetString() : CanonicalFieldValues.FormatJson(stored));
        }

        // Kinds not handled above keep their plain text, and an empty text reads as Empty.
        string native = Native(stored);
        return native is { Length: > 0 } ? Typo3ValueRead.Of(native) : Typo3ValueRead.Empty;
    }

    // The records a value points at.
    public static IEnumerable<RecordAddress> TargetsOf(Typo3FieldDefinition field, JsonElement? value, IReadOnlyList<string> relations, IReadOnlyList<FileReference> files = null)
    {
        if (Typo3FieldKinds.IsFiles(field.Schema))
            return Typo3FileField.FilesOf(files);
        switch (field.Kind)
        {
            // Rich text and links yield targets only when stored as JSON strings, whereas Read
            // also accepts a number for them through Text.
            case ContentFieldKind.RichText when value is { ValueKind: JsonValueKind.String } text:
                return Typo3RichText.TargetsOf(text.GetString());
            case ContentFieldKind.Link when value is { ValueKind: JsonValueKind.String } text && Typo3LinkField.TargetOf(text.GetString()) is { } target:
                return [target];
            case ContentFieldKind.ReferenceList or ContentFieldKind.Reference:
                // A value whose shape Read would refuse gives no targets here.
                return RecordsOf(field, value, relations) ?? [];
        }
        return [];
    }

    // The plain text of a TYPO3 value: strings and numbers as they are, booleans as 1 or 0, any other JSON body as its JSON text.
    public static string Native(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => CanonicalFieldValues.FormatJson(value)
        };

    static Typo3ValueRead References(Typo3FieldDefinition field, JsonElement? value, IReadOnlyList<string> relations, string storeId, Func<RecordAddress, Guid?> bound)
    {
        IReadOnlyList<RecordAddress> records = RecordsOf(field, value, relations);
        if (records is null)
            return Typo3ValueRead.Refused(RelationShapeReason);
        var entries = new List<ContentReferenceValue>();
        foreach (RecordAddress target in records)
        {
            // One unbound target refuses the whole value; no partial list is produced.
            if (bound(target) is not { } boundTarget)
                return Typo3ValueRead.Refused(UnboundTargetReason);
            entries.Add(new ContentReferenceValue(storeId, boundTarget.ToString("D")));
        }
        if (entries.Count == 0)
            return Typo3ValueRead.Empty;
        // A Reference field with several records is refused rather than cut to the first one.
        return field.Kind == ContentFieldKind.Reference
            ? entries.Count == 1
                ? Typo3ValueRead.Of(entries[0].Format())
                : Typo3ValueRead.Refused("This TYPO3 field holds several records where it takes one; it is shown read-only. Edit it in TYPO3.")
            : Typo3ValueRead.Of(CanonicalFieldValues.FormatReferenceList(entries));
    }

    static IReadOnlyList<RecordAddress> RecordsOf(Typo3FieldDefinition field, JsonElement? value, IReadOnlyList<string> relations)
    {
        // A relation schema takes its records from the relation lines, one address per line; a
        // single unparsable line refuses them all, and a null list gives no records.
        if (string.Equals(field.Schema.Kind, "relation", StringComparison.Ordinal))
        {
            var records = new List<RecordAddress>();
            foreach (string line in relations ?? [])
                if (!RecordAddress.TryParse(line, out RecordAddress address))
                    return null;
                else
                    records.Add(address);
            return records;
        }
        string text = value is { } raw ? Native(raw) : null;
        // Blank text and 0 both mean no records.
        if (string.IsNullOrWhiteSpace(text) || text == "0")
            return [];
        IReadOnlyList<string> allowed = Typo3FieldKinds.TargetTables(field.Schema) ?? [];
        var targets = new List<RecordAddress>();
        foreach (string segment in text.Split(','))
        {
            string entry = segment.Trim();
            // Each comma-separated entry is table_uid or a bare uid, split at the last underscore
            // so a table name may itself contain underscores. Example: with allowed tables
            // tt_content and pages, tt_content_12 gives table tt_content and uid 12, while a bare
            // 12 is refused because a bare uid fits only when exactly one table is allowed.
            int cut = entry.LastIndexOf('_');
            string table = cut > 0 ? entry[..cut] : allowed.Count == 1 ? allowed[0] : null;
            string part = cut > 0 ? entry[(cut + 1)..] : entry;
            // NumberStyles.None rejects signs, spaces and decimal points, so +3 or 1.0 refuse the
            // whole value, as does a table outside the allowed list.
            if (table is null || !allowed.Contains(table, StringComparer.Ordinal) || !long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out long uid) || !RecordAddress.IsUid(uid))
                return null;
            targets.Add(RecordAddress.Of(table, uid));
        }
        return targets;
    }

    static Typo3ValueRead Mismatch(Typo3FieldDefinition field) =>
        Typo3ValueRead.Refused($"This TYPO3 value is not a {field.Kind} value as Ixrovik reads it; it is shown read-only. Edit it in TYPO3.");

    static Typo3ValueRead Moment(JsonElement stored, Typo3FieldDefinition field)
    {
        // A date or time comes as seconds since the Unix epoch in UTC; the database's text forms are accepted too.
        if (Whole(stored) is { } seconds)
        {
            // Zero seconds is the empty date rather than the epoch itself.
            if (seconds == 0)
                return Typo3ValueRead.Empty;
            // Epoch seconds are formatted from their UTC time with true, whereas the parsed text
            // forms below pass false.
            return Typo3ValueRead.Of(CanonicalFieldValues.Format(DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime, true));
        }
        string text = Text(stored);
        if (text is null)
            return Mismatch(field);
        // A zero database date such as 0000-00-00 00:00:00 reads as empty instead of as a
        // mismatch.
        if (text.Length == 0 || text.StartsWith("0000-00-00", StringComparison.Ordinal))
            return Typo3ValueRead.Empty;
        // Only these two exact forms are tried, the one with a time first; a time with minutes but
        // no seconds matches neither and is refused.
        foreach (string format in new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" })
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime moment))
                return Typo3ValueRead.Of(CanonicalFieldValues.Format(moment, false));
        return Mismatch(field);
    }

    // A whole number as the gateway returns it: a number, its decimal text, or a boolean.
    static long? Whole(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt64(out long number) => number,
            JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long text) => text,
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null
        };

    /// <summary>
    /// Unlike Native, booleans, arrays and objects give null here, which the callers turn into a
    /// mismatch refusal.
    /// </summary>
    static string Text(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null
        };
}
