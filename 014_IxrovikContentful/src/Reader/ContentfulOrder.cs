namespace Ixrovik.Contentful.Reader;

/// <summary>
/// States one sort key of a query result, as Contentful's "order" search parameter states it;
/// a query carries an ordered sequence of them and compares results field by field, the first
/// decisive key settling a pair. The path addresses system attributes as "sys.createdAt" and
/// field values as "fields.title.en-US".
/// </summary>
public sealed record ContentfulOrder(string Path, bool Descending = false)
{
    /// <summary>
    /// A key onto a system attribute, "sys.createdAt", "sys.updatedAt" etcetera.
    /// </summary>
    public static ContentfulOrder Sys(string attribute, bool descending = false) =>
        new($"sys.{attribute}", descending);

    /// <summary>
    /// A key onto a field value in a locale, "fields.slug.de-DE" for a string field,
    /// "fields.publishedAt.de-DE" for a date field.
    /// </summary>
    public static ContentfulOrder Field(string fieldId, string locale, bool descending = false) =>
        new($"fields.{fieldId}.{locale}", descending);

    /// <inheritdoc/>
    public override string ToString() => (Descending ? "-" : string.Empty) + Path;
}
