using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful;

/// <summary>
/// The asset-category vocabulary and the mime-type classification. Contentful has no MIME-kind field,
/// so the provider classifies from mime type: the closed `kind` behind the `query-types` list, the
/// `KindOf` mime classifier, and the display names. Category ids are lowercase throughout. A
/// mime-derived id needs named constants rather than throwaway literals; the only provider-neutral
/// <see cref="ContentWellKnownType"/> kinds here are File, Image and Video.
/// </summary>
public static class ContentfulAssetKinds
{
    public const string Attachment = "attachment";
    public const string PlainText = "plaintext";
    public const string Image = "image";
    public const string Audio = "audio";
    public const string Video = "video";
    public const string RichText = "richtext";
    public const string Presentation = "presentation";
    public const string Spreadsheet = "spreadsheet";
    public const string PdfDocument = "pdfdocument";
    public const string Archive = "archive";
    public const string Code = "code";
    public const string Markup = "markup";

    /// <summary>Every <c>query-types</c> entry is file-like.</summary>
    private static IReadOnlyList<ContentWellKnownType> FileRoles => [ContentWellKnownType.File];

    public static bool IsKind(string kind)
        // Ordinal: the canonical ids are lowercase, so a different-case id is unknown (strict).
        => kind is not null && All.Any(candidate => StringComparer.Ordinal.Equals(candidate.Id, kind));

    /// <summary>
    /// The bounded category for a mime type: image/audio/video, the application documents, plain text,
    /// and <see cref="Attachment"/> for everything else.
    /// </summary>
    public static string KindOf(string mimeType)
    {
        // Parameters after ';' are dropped and case is folded, so "Image/PNG; charset=x"
        // classifies as "image/png". A null mime type becomes empty and falls to Attachment.
        string essence = (mimeType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        int slash = essence.IndexOf('/');
        // A missing slash, a leading slash or a trailing slash leaves no usable type or subtype,
        // so the value is an Attachment.
        if (slash <= 0 || slash == essence.Length - 1)
        {
            return Attachment;
        }

        string type = essence[..slash];
        string subtype = essence[(slash + 1)..];

        switch (type)
        {
            case Image: return Image;
            case Audio: return Audio;
            case Video: return Video;
        }

        if (essence == "application/pdf")
        {
            return PdfDocument;
        }

        if (essence == "text/plain")
        {
            return PlainText;
        }

        // CSV and TSV are text types but count as spreadsheets, so this test must come before the
        // generic non-application fallback.
        if (essence is "text/csv" or "text/tab-separated-values")
        {
            return Spreadsheet;
        }

        if (essence is "text/html" or "application/xhtml+xml" or "application/xml" or "text/xml" or "text/markdown")
        {
            return Markup;
        }

        if (essence is "text/rtf" or "application/rtf")
        {
            return RichText;
        }

        if (essence is
            "text/javascript" or "text/css" or "text/x-c" or "text/x-python" or "text/x-java-source" or
            "text/x-shellscript" or "text/x-c++" or "text/x-php" or "text/x-typescript")
        {
            return Code;
        }

        if (type != "application")
        {
            return Attachment;
        }

        // Prefix matches catch the whole OOXML and macro-enabled families, for example
        // "vnd.openxmlformats-officedocument.wordprocessingml.document".
        if (subtype is "msword" or "vnd.oasis.opendocument.text" or "vnd.apple.pages" or "x-iwork-pages-sffpages"
            || subtype.StartsWith("vnd.openxmlformats-officedocument.wordprocessingml.", StringComparison.Ordinal)
            || subtype.StartsWith("vnd.ms-word.", StringComparison.Ordinal))
        {
            return RichText;
        }

        if (subtype is "vnd.ms-powerpoint" or "vnd.oasis.opendocument.presentation" or "vnd.apple.keynote" or "x-iwork-keynote-sffkey"
            || subtype.StartsWith("vnd.openxmlformats-officedocument.presentationml.", StringComparison.Ordinal)
            || subtype.StartsWith("vnd.ms-powerpoint.", StringComparison.Ordinal))
        {
            return Presentation;
        }

        if (subtype is "vnd.ms-excel" or "vnd.oasis.opendocument.spreadsheet" or "vnd.apple.numbers" or "x-iwork-numbers-sffnumbers"
            || subtype.StartsWith("vnd.openxmlformats-officedocument.spreadsheetml.", StringComparison.Ordinal)
            || subtype.StartsWith("vnd.ms-excel.", StringComparison.Ordinal))
        {
            return Spreadsheet;
        }

        if (subtype is "zip" or "x-zip-compressed" or "x-rar-compressed" or "vnd.rar" or "x-bzip2"
            or "x-tar" or "gzip" or "x-gzip" or "x-bzip" or "x-7z-compressed")
        {
            return Archive;
        }

        // Checked after the archive and office families, so a vendor subtype matched earlier never
        // reaches this point.
        if (subtype is "json" or "x-sh" or "javascript" or "typescript" or "x-javascript" or "x-python" or "x-httpd-php")
        {
            return Code;
        }

        return Attachment;
    }

    /// <summary>
    /// An unknown id is returned as its own display name rather than null, so a listing row always
    /// carries a name.
    /// </summary>
    public static string NameOf(string kind)
        // Ordinal, to match IsKind.
        => All.FirstOrDefault(candidate => StringComparer.Ordinal.Equals(candidate.Id, kind))?.Name ?? kind;

    /// <summary>
    /// The order here is the order of the query-types list; each id must be one of the constants
    /// above for IsKind and NameOf to find it.
    /// </summary>
    public static IReadOnlyList<ContentQueryType> All { get; } =
    [
        new(Attachment, "Attachment", FileRoles),
        new(PlainText, "Plain text", FileRoles),
        new(Image, "Image", [ContentWellKnownType.Image]),
        new(Audio, "Audio", FileRoles),
        new(Video, "Video", [ContentWellKnownType.Video, ContentWellKnownType.File]),
        new(RichText, "Rich text", FileRoles),
        new(Presentation, "Presentation", FileRoles),
        new(Spreadsheet, "Spreadsheet", FileRoles),
        new(PdfDocument, "PDF document", FileRoles),
        new(Archive, "Archive", FileRoles),
        new(Code, "Code", FileRoles),
        new(Markup, "Markup", FileRoles),
    ];
}
