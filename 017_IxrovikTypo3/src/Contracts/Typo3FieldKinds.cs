using Ixrovik.Content;
using Ixrovik.Typo3.Protocol.Answers;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// TYPO3's TCA field configuration, read, to the field kind that edits
/// it.
/// <para>
/// The read is the TCA array itself: <c>type</c> names the widget, and keys
/// such as <c>renderType</c>, <c>format</c> and <c>enableRichtext</c>
/// refine it.
/// </para>
/// <para>
/// A kind Ixrovik cannot model is read-only, with a sentence the user can
/// act on where one is known.
/// </para>
/// </summary>
internal static class Typo3FieldKinds
{
    /// <summary>
    /// The sentence for a field TYPO3 keeps as raw HTML, which Ixrovik
    /// will not edit.
    /// </summary>
    internal const string RawHtmlReason = "TYPO3 renders this field as raw HTML, which Ixrovik never writes (a page would run whatever it holds); it is shown read-only. Edit it in TYPO3.";

    /// <summary>See <see cref="RawHtmlReason"/>.</summary>
    internal const string JsonReason = "Ixrovik shows TYPO3's JSON fields read-only for now. Edit it in TYPO3.";

    /// <summary>See <see cref="RawHtmlReason"/>.</summary>
    internal const string FlexReason = "TYPO3 keeps this field as a FlexForm (an XML structure of its own); Ixrovik shows it read-only. Edit it in TYPO3.";

    /// <summary>See <see cref="RawHtmlReason"/>.</summary>
    internal const string FileMetadataReason = "A file's own alternative text and title are not edited through Ixrovik; edit them on the file reference, or in TYPO3's file list.";

    /// <summary>See <see cref="RawHtmlReason"/>.</summary>
    internal const string ForeignRecordsReason = "This field names records Ixrovik does not list (only pages and content elements are items); it shows TYPO3's own value, read-only. Edit it in TYPO3.";

    /// <summary>
    /// See <see cref="RawHtmlReason"/> — an unmapped kind's sentence names
    /// the kind, so it is composed rather than a fixed constant.
    /// </summary>
    internal static string UnmappedReason(string type)
    {
        return $"Ixrovik has no editor for TYPO3's '{type}' field yet; it shows TYPO3's own value, read-only. Edit it in TYPO3.";
    }

    /// <summary>
    /// The sentence for the connector's read-only reason
    /// <paramref name="name"/>.
    /// </summary>
    internal static string ReasonOfName(string name)
    {
        return name switch
        {
            "raw-html" => RawHtmlReason,
            "json" => JsonReason,
            "flex" => FlexReason,
            "file-metadata" => FileMetadataReason,
            _ => $"TYPO3's connector states this field read-only ({name}); edit it in TYPO3.",
        };
    }

    /// <summary>
    /// The field's kind and, for read-only, the reason — or <c>null</c>
    /// for a field the connector marks <c>owned</c>, or one Ixrovik never
    /// shows (password, passthrough, none, user, language).
    /// </summary>
    public static (ContentFieldKind Kind, string? ReadOnlyReason)? Of(SchemaField field, Typo3Schema schema)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(schema);
        if (string.Equals(field.Kind, "owned", StringComparison.Ordinal))
        {
            // An owned field returns before any type test, so even a file or text type marked
            // owned is never shown.
            return null;
        }

        string type = field.Type ?? "";
        if (type is "password" or "passthrough" or "none" or "user" or "language")
        {
            // These types are dropped, not shown read-only; a null here removes the field rather
            // than giving it a reason.
            return null;
        }

        // File lists are tested before the type switch because the connector's "files" kind can
        // sit on any TCA type.
        if (IsFiles(field))
        {
            // Any cap other than exactly one is a gallery, including the uncapped default of
            // int.MaxValue and a stated maxitems of 0.
            bool gallery = MaxItems(field) != 1;
            // A single file is an image when its allowed list holds only
            // pictures; otherwise it is a general asset.
            ContentFieldKind kind = gallery
                ? ContentFieldKind.ReferenceList
                : IsImageOnly(Text(field, "allowed")) ? ContentFieldKind.Image : ContentFieldKind.Attachment;
            return (kind, null);
        }

        if (TextTypes.Contains(type))
        {
            return (ContentFieldKind.Text, null);
        }

        switch (type)
        {
            case "text":
                // A source-code editor over HTML stays literal text.
                if (Text(field, "renderType") == "codeEditor" && Text(field, "format") == "html")
                {
                    // Raw HTML keeps its text kind but always carries a reason, so the value is
                    // shown and never written back.
                    return (ContentFieldKind.MultilineText, RawHtmlReason);
                }

                return Flag(field, "enableRichtext")
                    ? (ContentFieldKind.RichText, null)
                    : (ContentFieldKind.MultilineText, null);

            case "check":
                // A group of flags has no kind of its own.
                if ((field.Items?.Count ?? 0) > 1)
                {
                    return (ContentFieldKind.Unknown, null);
                }

                return (ContentFieldKind.Boolean, null);

            case "number":
                return Text(field, "format") == "decimal"
                    ? (ContentFieldKind.Number, null)
                    : (ContentFieldKind.Integer, null);

            case "datetime":
                {
                    string? format = Text(field, "format");
                    // Time-only formats have no kind and get no reason, unlike unmapped types.
                    if (format is "time" or "timesec")
                    {
                        return (ContentFieldKind.Unknown, null);
                    }

                    // Either a "date" format or a "date" column type makes a Date; every other
                    // format, or none, is DateTime.
                    return format != "date" && Text(field, "dbType") != "date"
                        ? (ContentFieldKind.DateTime, null)
                        : (ContentFieldKind.Date, null);
                }

            case "link":
                return (ContentFieldKind.Link, null);

            case "json":
                return (ContentFieldKind.Json, JsonReason);

            case "flex":
                return (ContentFieldKind.Unknown, FlexReason);

            case "group":
            case "select":
            case "category":
                {
                    IReadOnlyList<string>? tables = TargetTables(field);
                    // No target table named at all gives no reason, while a named but unlisted
                    // table gives ForeignRecordsReason.
                    if (tables is null)
                    {
                        return (ContentFieldKind.Unknown, null);
                    }

                    // A reference to a table the schema does not hold, or
                    // owns, names rows Ixrovik does not list: TYPO3's own
                    // value stays, read-only.
                    if (tables.Count == 0 || tables.Any(table => schema.Table(table) is null || schema.IsOwnedTable(table)))
                    {
                        return (ContentFieldKind.Unknown, ForeignRecordsReason);
                    }

                    // A select with no maxitems is single only for selectSingle or no renderType,
                    // per MaxItems.
                    return MaxItems(field) != 1
                        ? (ContentFieldKind.ReferenceList, null)
                        : (ContentFieldKind.Reference, null);
                }

            // Radio returns no reason, so it is not labelled with UnmappedReason.
            case "radio":
                return (ContentFieldKind.Unknown, null);

            default:
                return (ContentFieldKind.Unknown, UnmappedReason(type));
        }
    }

    /// <summary>
    /// The tables a reference names: the <c>category</c> type always reads
    /// <c>sys_category</c>, <c>group</c> lists its <c>allowed</c> tables,
    /// and any other reference names the table its <c>foreign_table</c>
    /// points at — or <see langword="null"/> when it names none.
    /// </summary>
    public static IReadOnlyList<string>? TargetTables(SchemaField field)
    {
        if (field.Type == "category")
        {
            return new[] { "sys_category" };
        }

        if (field.Type == "group")
        {
            // Entries are trimmed and blanks dropped, so "pages, ,tt_content" yields two tables.
            return (Text(field, "allowed") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // An empty foreign_table counts as absent, so it gives null rather than an empty list.
        string foreignTable = Text(field, "foreign_table") ?? "";
        return foreignTable.Length > 0 ? [foreignTable] : null;
    }

    /// <summary>
    /// The item cap of a chooser or group reference: its own
    /// <c>maxitems</c> verbatim; otherwise a chooser is single-valued by
    /// its <c>renderType</c> (selectSingle, the default, is single; other
    /// render types are multiple) and everything else defaults to uncapped.
    /// </summary>
    public static int MaxItems(SchemaField field)
    {
        // Only a whole number within int range counts; a string "1", a fraction or an out-of-range
        // number falls through to the default.
        if (field.Config is { } config
            && config.TryGetValue("maxitems", out System.Text.Json.JsonElement cap)
            && cap.ValueKind == System.Text.Json.JsonValueKind.Number
            && cap.TryGetInt32(out int maxItems))
        {
            return maxItems;
        }

        // A stated maxitems always wins, even over a selectSingle render type.
        return field.Type == "select" && Text(field, "renderType") is null or "selectSingle" ? 1 : int.MaxValue;
    }

    /// <summary>
    /// The TCA <paramref name="key"/> as text — strings as is, numbers by
    /// their digits, flags as "true"/"false" — or <c>null</c> when absent
    /// or neither.
    /// </summary>
    public static string? Text(SchemaField field, string key)
    {
        if (field.Config is not { } config || !config.TryGetValue(key, out System.Text.Json.JsonElement value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => value.GetString(),
            System.Text.Json.JsonValueKind.Number => value.GetRawText(),
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            _ => null,
        };
    }

    /// <summary>
    /// Whether the TCA flag is set — as a boolean, a non-zero number, or
    /// the string "1" or "true".
    /// </summary>
    private static bool Flag(SchemaField field, string key)
    {
        if (field.Config is not { } config || !config.TryGetValue(key, out System.Text.Json.JsonElement value))
        {
            return false;
        }

        // A number is compared by its raw text, so 0.0 reads as set while 0 does not.
        return value.ValueKind == System.Text.Json.JsonValueKind.True
            || ((value.ValueKind == System.Text.Json.JsonValueKind.Number && value.GetRawText() != "0")
                || (value.ValueKind == System.Text.Json.JsonValueKind.String && value.GetString() is "1" or "true"));
    }

    /// <summary>
    /// Whether <paramref name="field"/> is a file list — the connector's
    /// kind, or the TCA type <c>file</c>.
    /// </summary>
    public static bool IsFiles(SchemaField field)
    {
        return string.Equals(field.Kind, "files", StringComparison.Ordinal)
            || field.Type == "file";
    }

    /// <summary>
    /// Whether the field's <c>allowed</c> extensions are all image formats,
    /// at least one of them a picture. An absent or empty allowed-list may
    /// hold anything.
    /// </summary>
    private static bool IsImageOnly(string? allowed)
    {
        // Whitespace-only counts as empty, so such a field is an Asset, not an Image.
        if (string.IsNullOrWhiteSpace(allowed))
        {
            // An empty list accepts any file: not image-only.
            return false;
        }

        string[] extensions = allowed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Extensions compare case-insensitively, and any unknown extension makes the field a
        // general asset.
        bool onlyImages = extensions.All(extension => ImageExtensions.Contains(extension));
        // And at least one picture: a list of documents only (pdf, ai)
        // must not become an image editor.
        return onlyImages && extensions.Any(extension => PictureExtensions.Contains(extension));
    }

    /// <summary>
    /// Ordinal: the type names compare case-sensitively.
    /// </summary>
    private static readonly HashSet<string> TextTypes = new(StringComparer.Ordinal) { "input", "email", "color", "slug", "uuid" };

    /// <summary>
    /// The extensions an image-only field may allow: pictures, plus
    /// documents such as PDF and AI.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "gif", "jpg", "jpeg", "tif", "tiff", "bmp", "pcx", "tga", "png", "pdf", "ai",
        "svg", "webp", "avif", "common-image-types",
    };

    /// <summary>
    /// The picture formats — the bar for "at least one picture".
    /// </summary>
    private static readonly HashSet<string> PictureExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "gif", "jpg", "jpeg", "tif", "tiff", "bmp", "pcx", "tga", "png", "svg",
        "webp", "avif", "common-image-types",
    };
}
