using System.Text.Json;
using Ixrovik.Content;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Codecs;

/// <summary>
/// The NAMED TABLE of what each Umbraco property editor does with a value.
///
/// An EDITOR NOT NAMED HERE IS READ-ONLY, NOT GUESSED: an unknown alias answers with an
/// explicit refusal that names it.
///
/// COVERED:
/// - text and number editors carry a plain text, integer or decimal value; the true/false
///   editor a boolean; the date editor a date when its format has no time part, otherwise a
///   date and time;
/// - the rich-text editors are rich text, the block editors a composition;
/// - a single media pick filtered to images only is media, any other single pick a file, a
///   multiple pick a list of references;
/// - the content picker is a reference, the tree picker a list of references, the URL picker
///   a link;
/// - flexible drop-downs and radio lists answer with their items as allowed values (a
///   multiple drop-down as tags); check-box lists and tags are tags.
/// READ-ONLY with a reason: a range slider, the image cropper, upload fields, labels, the
/// color picker, dates with a time zone, member pickers and list views.
/// </summary>
public static class UmbracoFieldKinds
{
    /// <summary>The shape of a type, read from its bound descriptor.</summary>
    /// <exception cref="ArgumentNullException">dataType is null.</exception>
    public static UmbracoFieldShape Of(UmbracoDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(dataType);
        return Of(dataType.EditorAlias, dataType.Config);
    }

    /// <summary>The shape of an editor, resolving configuration keys when it is known.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="editorAlias"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="editorAlias"/> is empty.</exception>
    public static UmbracoFieldShape Of(
        string editorAlias,
        Func<string, JsonElement?>? config = null)
    {
        // Null and empty aliases throw; an unknown alias does not, it falls to the read-only
        // default.
        ArgumentException.ThrowIfNullOrEmpty(editorAlias);
        // A missing configuration reads every key as absent, so booleans read false, strings null
        // and item lists empty.
        config ??= _ => null;

        switch (editorAlias)
        {
            case "Umbraco.TextBox":
                return Field(ContentFieldKind.Text, editorAlias);
            case "Umbraco.TextArea":
                return Field(ContentFieldKind.MultilineText, editorAlias);
            case "Umbraco.TinyMCE":
            case "Umbraco.RichText":
                return new(UmbracoFieldRole.RichText, ContentFieldKind.RichText, editorAlias);
            case "Umbraco.TrueFalse":
                return Field(ContentFieldKind.Boolean, editorAlias);

            // A configured format without any time part makes the editor date-only.
            case "Umbraco.DateTime":
                // A missing or blank format counts as having a time part, so the editor falls back
                // to a date and time.
                return Field(
                    IsDateOnly(String(config("format")))
                        ? ContentFieldKind.Date : ContentFieldKind.DateTime,
                    editorAlias);
            case "Umbraco.Integer":
                return Field(ContentFieldKind.Integer, editorAlias);
            case "Umbraco.Decimal":
                return Field(ContentFieldKind.Number, editorAlias);
            case "Umbraco.Slider":
                // Range is read as a flag; a missing or unparseable "enableRange" is a single
                // decimal, not a pair.
                return !Bool(config("enableRange"))
                    ? Field(ContentFieldKind.Number, editorAlias)
                    // A range holds a pair of numbers; no field kind holds a pair.
                    : ReadOnly(editorAlias,
                        "A range slider holds two numbers; no field kind holds a range.");

            case "Umbraco.MediaPicker3":
                // Multiplicity is checked before the filter, so a multiple pick is a list of
                // references whatever types it allows.
                if (Bool(config("multiple")))
                    return Field(ContentFieldKind.ReferenceList, editorAlias, multiple: true);

                return Field(
                    IsImageOnly(String(config("filter")))
                        ? ContentFieldKind.Image
                        : ContentFieldKind.Attachment,
                    editorAlias);

            case "Umbraco.ContentPicker":
                return Field(ContentFieldKind.Reference, editorAlias);
            case "Umbraco.MultiNodeTreePicker":
                return Field(ContentFieldKind.ReferenceList, editorAlias, multiple: true);
            case "Umbraco.MultiUrlPicker":
                return Field(ContentFieldKind.Link, editorAlias);

            case "Umbraco.DropDown.Flexible":
                // A multiple drop-down holds several chosen items, so it answers as tags; a single
                // one is plain text, both limited to the items.
                bool multiple = Bool(config("multiple"));
                return Field(
                    multiple ? ContentFieldKind.TextList : ContentFieldKind.Text,
                    editorAlias,
                    Items(config("items")),
                    multiple);
            case "Umbraco.RadioButtonList":
                return Field(
                    ContentFieldKind.Text, editorAlias, Items(config("items")));
            case "Umbraco.CheckBoxList":
                return Field(
                    ContentFieldKind.TextList,
                    editorAlias, Items(config("items")), multiple: true);
            case "Umbraco.Tags":
                // Tags has no configured item list.
                return Field(
                    ContentFieldKind.TextList, editorAlias,
                    multiple: true);

            case "Umbraco.BlockGrid":
            case "Umbraco.BlockList":
                return new(UmbracoFieldRole.Composition, ContentFieldKind.Layout,
                          editorAlias);

            // NAMED but NOT covered: Ixrovik never guesses a shape into existence. Each
            // reason says why the value is not edited here.
            case "Umbraco.ImageCropper":
                return ReadOnly(editorAlias,
                    "An image cropper value (file and crops) is edited in Umbraco.");
            case "Umbraco.UploadField":
                return ReadOnly(editorAlias, "An upload field's file is edited in Umbraco.");
            case "Umbraco.Label":
                return ReadOnly(editorAlias, "A label is read-only in Umbraco too.");
            case "Umbraco.ColorPicker":
                return ReadOnly(editorAlias, "A color picker value has no field kind.");
            case "Umbraco.DateTimeWithTimeZone":
                return ReadOnly(editorAlias,
                    "A date with a time zone has no field kind (Date and DateTime carry " +
                    "no zone).");

            // Named but never a value Ixrovik writes into.
            case "Umbraco.MemberPicker":
                return ReadOnly(editorAlias, "Members are not content Ixrovik edits.");
            case "Umbraco.ListView":
                return ReadOnly(editorAlias, "A list view is a collection, not a value.");

            default:
                // The alias is quoted in the reason so the refusal names the editor it could not
                // place.
                return ReadOnly(editorAlias,
                    "The property editor '" + editorAlias + "' has no field kind.");
        }
    }

    /// <summary>
    /// Any hour, minute, second or AM/PM letter marks a time part: "yyyy-MM-dd" is date-only,
    /// "yyyy-MM-dd HH:mm" is not. Null or blank is never date-only.
    /// </summary>
    internal static bool IsDateOnly(string? format) =>
        !string.IsNullOrWhiteSpace(format)
        && format.IndexOfAny(['H', 'h', 'm', 's', 'A', 'a']) < 0;

    private static bool IsImageOnly(string? filter)
    {
        // Only a filter made solely of the Image media type key makes the pick an image.
        if (string.IsNullOrWhiteSpace(filter))
            return false;

        // Empty pieces and spaces are dropped, so "key, ,key" reads as two keys.
        var keys = filter.Split(',', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
        // Every key must parse and equal the image type; one other key, or an unparseable one,
        // makes the pick a file.
        return keys.Length != 0
            && keys.All(key => Guid.TryParse(key, out var filterKey)
                && filterKey == UmbracoEditorAliases.ImageMediaTypeKey);
    }

    private static UmbracoFieldShape
        Field(ContentFieldKind kind, string alias,
              IReadOnlyList<string>? allowed = null, bool multiple = false) =>
        new(UmbracoFieldRole.Field, kind, alias, allowed, multiple);

    private static UmbracoFieldShape ReadOnly(string alias, string reason) =>
        new(UmbracoFieldRole.ReadOnly, ContentFieldKind.Unknown, alias, ReadOnlyReason: reason);

    private static string? String(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;

    /// <summary>
    /// Accepts JSON true or a string that parses as true ("True", "true"); numbers such as 1 read
    /// false.
    /// </summary>
    private static bool Bool(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.True }
        || value is { ValueKind: JsonValueKind.String } s
        && bool.TryParse(s.GetString(), out var parsed) && parsed;

    private static IReadOnlyList<string> Items(JsonElement? items)
    {
        // A missing or non-array item list answers with no allowed values rather than failing.
        if (items is not { ValueKind: JsonValueKind.Array } array)
            return [];

        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            // Items are plain strings or objects with a string "value"; any other entry is
            // skipped, not refused.
            if (item.ValueKind == JsonValueKind.String)
                values.Add(item.GetString()!);
            else if (item.ValueKind == JsonValueKind.Object
                     && item.TryGetProperty("value", out var named)
                     && named.ValueKind == JsonValueKind.String)
                values.Add(named.GetString()!);
        }

        return values;
    }
}
