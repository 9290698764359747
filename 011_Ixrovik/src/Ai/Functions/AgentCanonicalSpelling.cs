using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The canonical spelling of field values on the agent's tool surface: the
    /// spelling edit-fields takes and the read tools show, so a value read off a
    /// tool round-trips through a write unchanged.
    /// </summary>
    internal static class AgentCanonicalSpelling
    {
        /// <summary>How a reference to an item or a media item is spelled.</summary>
        internal const string ReferenceSpelling =
            "ixrovik:entry/<store>/<id> for another item and ixrovik:asset/<store>/<id> for a media item, " +
            "where <store> is the exact store identity and <id> the target's id as that store's references spell it " +
            "(the item GUID on a store whose references show GUIDs)";

        /// <summary>The description of edit-fields' value parameter.</summary>
        internal const string EditFieldValueDescription =
            "The new field value in the canonical spelling get-items and get-page-content show for the field (copy it and change it). " +
            PerKindSpelling;

        /// <summary>SuggestFieldValue*'s sibling of <see cref="EditFieldValueDescription"/>.</summary>
        internal const string SuggestFieldValueDescription =
            "The suggested field value in the canonical spelling get-items and get-page-content show for the field (copy it and change it). " +
            PerKindSpelling;

        /// <summary>Every field kind's spelling in one text.</summary>
        internal const string PerKindSpelling =
            "Per field kind: text and multi-line text as plain text; " +
            "rich text as HTML without CDATA, a link to an item as href=\"ixrovik:entry/<store>/<id>\"; " +
            "a checkbox as true or false; an integer as digits (42) and a number with a dot (3.14); " +
            "a date as ISO 8601 ending in Z for UTC (2026-09-21T00:00:00Z); " +
            "a reference as ixrovik:entry/<store>/<id> for another item and ixrovik:asset/<store>/<id> for a media item, " +
            "where <store> is the exact store identity and <id> the target's id as that store's references spell it (the item GUID on a store whose references show GUIDs); " +
            "a reference list as a JSON array of references; " +
            "a general link as a JSON object (for example {\"type\":\"external\",\"url\":\"https://example.com\",\"text\":\"Example\"} or {\"type\":\"entry\",\"reference\":\"ixrovik:entry/<store>/<id>\"}); " +
            "an image as {\"asset\":\"ixrovik:asset/<store>/<id>\"} with the asset reference copied exactly as a tool answered it (plus \"alt\" only where the field's own value carries one); " +
            "a file as ixrovik:asset/<store>/<id>; " +
            "a name/value list as a JSON array of {\"key\":\"...\",\"value\":\"...\"} objects; JSON as the JSON text. " +
            "An empty string clears the field. A value in any other spelling (a bare GUID, 1/0, a store's own markup) is refused with the expected spelling and nothing is written. " +
            "System fields (names starting with __) and field types without a canonical form take the value exactly as get-items shows it.";

        /// <summary>
        /// What the read tools tell the model about field values.
        /// </summary>
        internal const string ReadToolValuesSentence =
            " Field values are shown in the canonical spelling edit-fields takes back " +
            "(true/false, ISO 8601 dates, ixrovik:entry/... references, JSON links, images and lists).";

        /// <summary>
        /// The spelling sentence for a field's own value, from its typed kind. Null for
        /// kinds with no sentence of their own.
        /// </summary>
        internal static string? For(ContentFieldKind kind) => kind switch
        {
            ContentFieldKind.RichText =>
                "This rich text field takes HTML without CDATA; a link to an item is href=\"ixrovik:entry/<store>/<id>\".",
            ContentFieldKind.Reference =>
                "This reference field takes one canonical reference: ixrovik:entry/<store>/<id> for another item and ixrovik:asset/<store>/<id> for a media item, " +
                "where <store> is the exact store identity and <id> the target's id as that store's references spell it " +
                "(the item GUID on a store whose references show GUIDs); an empty string clears it.",
            ContentFieldKind.ReferenceList =>
                "This reference list field takes a JSON array of canonical references like [\"ixrovik:entry/<store>/<id>\"] for items " +
                "or [\"ixrovik:asset/<store>/<id>\"] for media items, each copied exactly as a tool answered it; [] clears it.",
            ContentFieldKind.Boolean =>
                "This checkbox field takes true or false.",
            ContentFieldKind.Integer =>
                "This integer field takes digits with an optional leading minus sign, like 42.",
            ContentFieldKind.Number =>
                "This number field takes an invariant decimal with a dot, like 3.14.",
            ContentFieldKind.Date or ContentFieldKind.DateTime =>
                "This date field takes ISO 8601 yyyy-MM-ddTHH:mm:ss, ending in Z for UTC, like 2026-09-21T00:00:00Z.",
            ContentFieldKind.TextList =>
                "This list field takes a JSON array of strings like [\"one\",\"two\"].",
            ContentFieldKind.KeyValueList =>
                "This name/value list field takes a JSON array like [{\"key\":\"alpha\",\"value\":\"1\"}].",
            ContentFieldKind.Link =>
                "This link field takes a JSON object with the members type (entry, asset, external, anchor, mailto, javascript), reference, url, anchor, query, text, title, window, rel, class, style — for example {\"type\":\"external\",\"url\":\"https://example.com\"}.",
            ContentFieldKind.Json =>
                "This JSON field takes the JSON text.",
            ContentFieldKind.Image =>
                "This image field takes a JSON object like {\"asset\":\"ixrovik:asset/<store>/<id>\"}, the asset reference copied exactly as a tool answered it; add \"alt\" only where the field's own value carries one.",
            ContentFieldKind.Attachment =>
                "This file field takes a canonical asset reference ixrovik:asset/<store>/<id>.",
            ContentFieldKind.NativeText =>
                "This field holds its store's own spelling of the value (store-native text): it takes the text exactly as it is to be stored, and the store checks it.",
            _ => null
        };

        /// <summary>
        /// Writes the spelling sentence of each canonical field into an item's model,
        /// from the field's kind; a field whose kind has no sentence keeps its own.
        /// </summary>
        internal static void StateOn(EditorItemModel? model)
        {
            // A model with no fields is left as is.
            if (model?.Fields is null)
            {
                return;
            }

            foreach (var field in model.Fields)
            {
                // Only canonical fields get a sentence; other fields keep any instructions they
                // already had.
                if (field != null && field.IsCanonical)
                {
                    var sentence = For(field.Kind);
                    if (sentence is not null)
                    {
                        field.FormatInstructions = sentence;
                    }
                }
            }
        }

        /// <summary>
        /// Overlays canonical values read for an item's fields onto its model, for
        /// fields whose kind is covered and whose canonical value was read. The first
        /// value read per field name wins.
        /// </summary>
        internal static void OverlayBrowsed(
            EditorItemModel? model,
            IReadOnlyList<FieldValue>? browsed)
        {
            if (model?.Fields is null || browsed is null || browsed.Count == 0)
            {
                return;
            }

            // Ordinal keys, so field names differing in case are treated as different fields.
            var byName = new Dictionary<string, FieldValue>(StringComparer.Ordinal);
            foreach (var value in browsed)
            {
                // Later duplicates of a name are ignored, so the first read value wins.
                if (value is not null && !byName.ContainsKey(value.Name))
                {
                    byName[value.Name] = value;
                }
            }

            foreach (var field in model.Fields)
            {
                if (field is null || !byName.TryGetValue(field.Name, out var read))
                {
                    continue;
                }

                // A kind with no canonical form, or a failed canonical read, leaves the field's
                // raw value as it was.
                if (!CoveredFieldKinds.Covers(read.Kind) || read.CanonicalValue is null)
                {
                    continue;
                }

                // Setting IsCanonical here lets StateOn later apply this field's sentence.
                field.RawValue = read.CanonicalValue;
                field.HasValue = true;
                field.IsCanonical = true;
                field.Kind = read.Kind;
                // The spelling sentence of the read kind, or the existing one.
                field.FormatInstructions = For(read.Kind) ?? field.FormatInstructions;
            }
        }

        /// <summary>
        /// Normalises a field value into the canonical spelling edit-fields takes: a
        /// CDATA wrapper is stripped, and the value is trimmed except for text,
        /// multi-line text and rich text, whose spacing is left as authored.
        /// </summary>
        internal static string Input(ContentFieldKind kind, string? value)
        {
            // A null value becomes empty; by the tool's rules an empty value clears the field.
            var stripped = FieldValueFormat.StripCdataWrapper(value ?? string.Empty)
                ?? string.Empty;
            // Text kinds keep leading and trailing spaces because they can be part of the content.
            return kind is ContentFieldKind.RichText or ContentFieldKind.Text or ContentFieldKind.MultilineText
                ? stripped
                : stripped.Trim();
        }
    }
}
