using Ixrovik.Contentful.Cda;

namespace Ixrovik.Contentful;

/// <summary>
/// Which fields name an entry: the type's display field first, then the configured name fields
/// in their order.
/// </summary>
internal static class ContentfulNameRole
{
    /// <summary>
    /// The fields an entry's name is read from, in order; the display field leads where the type
    /// states one.
    /// </summary>
    internal static IEnumerable<string> ReadFrom(string? displayField, IEnumerable<string> nameFields)
    {
        var names = nameFields ?? [];
        return string.IsNullOrWhiteSpace(displayField)
            ? names
            : names.Where(field => !string.Equals(field, displayField, StringComparison.Ordinal)).Prepend(displayField);
    }

    /// <summary>The same order, kept to fields the type declares and returns.</summary>
    internal static IEnumerable<string> ReadFrom(CdaContentType type, IEnumerable<string> nameFields) =>
        ReadFrom(type.DisplayField, nameFields).Where(name =>
            type.Fields.Any(field => string.Equals(field.Id, name, StringComparison.Ordinal) && !field.Omitted));

    /// <summary>A field the editor hides (disabled) is not shown as the entry's name.</summary>
    internal static bool IsHidden(CdaContentType type, string fieldId) =>
        type.Fields.Any(field => string.Equals(field.Id, fieldId, StringComparison.Ordinal) && field.Disabled);

    /// <summary>
    /// The field a new name is written to: the first name field of the type that holds short or
    /// long text and is neither hidden nor omitted; null when the type has none.
    /// </summary>
    internal static CdaContentTypeField? WrittenTo(CdaContentType type, IEnumerable<string> nameFields) =>
        ReadFrom(type, nameFields)
            .Select(name => type.Fields.First(field => string.Equals(field.Id, name, StringComparison.Ordinal)))
            .FirstOrDefault(field => !field.Disabled
                && (field.Type == CdaFieldTypes.Symbol || field.Type == CdaFieldTypes.Text));
}
