using System.Collections.Immutable;
using System.Linq;

namespace Ixrovik.Contentful.Reader;

/// <param name="FieldId">The Contentful field id.</param>
/// <param name="Locale">The content locale.</param>
/// <param name="Operator">The comparison applied.</param>
/// <param name="Values">The comparison operands; one for equality and link comparisons,
/// several for "in" and any-link comparisons, none for existence comparisons.</param>
/// <summary>
/// States one condition on one field of an entry, as Contentful's content-delivery search
/// parameters state it. A query carries any number of them, each one restricting the set of
/// entries the delivery service returns.
/// </summary>
public sealed record ContentfulFieldFilter(
    string FieldId,
    string Locale,
    ContentfulFilterOperator Operator,
    ImmutableArray<string> Values)
{
    /// <summary>
    /// Results whose field carries exactly the given value.
    /// </summary>
    public static ContentfulFieldFilter Equal(string fieldId, string locale, string value) =>
        new(fieldId, locale, ContentfulFilterOperator.Equals, new[] { value }.ToImmutableArray());

    /// <summary>
    /// Results whose field carries any one of the given values.
    /// </summary>
    public static ContentfulFieldFilter AnyOf(string fieldId, string locale, System.Collections.Generic.IEnumerable<string> values) =>
        new(fieldId, locale, ContentfulFilterOperator.In, values.ToArray().ToImmutableArray());

    /// <summary>
    /// Results whose field carries a value in the given locale, of whatever kind.
    /// </summary>
    public static ContentfulFieldFilter Present(string fieldId, string locale) =>
        new(fieldId, locale, ContentfulFilterOperator.Exists, ImmutableArray<string>.Empty);

    /// <summary>
    /// Results whose field carries no value in the given locale.
    /// </summary>
    public static ContentfulFieldFilter Absent(string fieldId, string locale) =>
        new(fieldId, locale, ContentfulFilterOperator.Missing, ImmutableArray<string>.Empty);

    /// <summary>
    /// Results whose link field points at the given target entry.
    /// </summary>
    public static ContentfulFieldFilter Link(string fieldId, string locale, string targetId) =>
        new(fieldId, locale, ContentfulFilterOperator.LinksTo, new[] { targetId }.ToImmutableArray());

    /// <summary>
    /// Results whose link field points at any one of the given target entries.
    /// </summary>
    public static ContentfulFieldFilter LinkAny(string fieldId, string locale, System.Collections.Generic.IEnumerable<string> targetIds) =>
        new(fieldId, locale, ContentfulFilterOperator.LinksToAny, targetIds.ToArray().ToImmutableArray());

    /// <summary>
    /// The request parameter the condition is rendered as; the parameter name carries the
    /// field, the locale and the operator, the parameter value the operands untouched. Fields
    /// are addressed as "fields.{fieldId}.{locale}".
    /// </summary>
    public System.Collections.Generic.KeyValuePair<string, string> Parameter() => Operator switch
    {
        ContentfulFilterOperator.Equals => new($"fields.{FieldId}.{Locale}", Values[0]),
        ContentfulFilterOperator.In => new($"fields.{FieldId}.{Locale}[in]", string.Join(',', Values)),
        ContentfulFilterOperator.Exists => new($"fields.{FieldId}.{Locale}[exists]", "true"),
        ContentfulFilterOperator.Missing => new($"fields.{FieldId}.{Locale}[exists]", "false"),
        ContentfulFilterOperator.LinksTo => new($"fields.{FieldId}.{Locale}.sys.id", Values[0]),
        ContentfulFilterOperator.LinksToAny => new($"fields.{FieldId}.{Locale}.sys.id[in]", string.Join(',', Values)),
        _ => throw new System.ArgumentOutOfRangeException(nameof(Operator))
    };
}
