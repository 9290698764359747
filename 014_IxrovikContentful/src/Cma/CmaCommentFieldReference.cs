/*
 * Holds a field id and locale pair that formats as "fields.{fieldId}.{locale}" and parses back
 * from that same three-part shape.
 */
namespace Ixrovik.Contentful.Cma;

/// <summary>A reference onto an entry's localized field value: fields.{fieldId}.{locale}.</summary>
public sealed record CmaCommentFieldReference
{
    private readonly string fieldId;
    private readonly string locale;

    public CmaCommentFieldReference(string fieldId, string locale)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldId);
        ArgumentException.ThrowIfNullOrWhiteSpace(locale);
        // With no dot in either part, ToString's output always splits back into exactly three
        // parts; a locale of "en.US" would yield four parts and fail TryParse.
        if (fieldId.Contains('.') || locale.Contains('.'))
        {
            throw new ArgumentException("A field id and a locale code hold no '.'.");
        }

        this.fieldId = fieldId;
        this.locale = locale;
    }

    public string FieldId
    {
        get { return fieldId; }
    }

    public string Locale
    {
        get { return locale; }
    }

    public override string ToString()
    {
        return "fields." + FieldId + "." + Locale;
    }

    public static CmaCommentFieldReference? TryParse(string? reference)
    {
        var parts = reference?.Split('.');
        // A part made only of spaces passes this length check, but the constructor then throws
        // ArgumentException instead of this method returning null.
        return parts is { Length: 3 } && parts[0] == "fields" && parts[1].Length > 0 && parts[2].Length > 0
            ? new CmaCommentFieldReference(parts[1], parts[2])
            : null;
    }
}
