namespace Ixrovik.Content.Contracts;

/// <summary>
/// How a caller wants an item's fields shaped for reading.
/// </summary>
public sealed class ContentFieldListing
{
    public ContentFieldListing(
        ContentFieldInheritance inheritance = ContentFieldInheritance.Effective,
        ContentFieldOrder order = ContentFieldOrder.OwnValuesFirst,
        bool includeNativeValues = false)
    {
        // Both enums are checked, because a cast integer would otherwise pass through.
        if (!Enum.IsDefined(typeof(ContentFieldInheritance), inheritance))
            throw new ArgumentOutOfRangeException(nameof(inheritance));
        if (!Enum.IsDefined(typeof(ContentFieldOrder), order))
            throw new ArgumentOutOfRangeException(nameof(order));

        Inheritance = inheritance;
        Order = order;
        IncludeNativeValues = includeNativeValues;
    }

    public ContentFieldInheritance Inheritance { get; }

    public ContentFieldOrder Order { get; }

    public bool IncludeNativeValues { get; }

    /// <summary>
    /// Applies this listing's inheritance and order rules to a read in its
    /// default order.
    /// </summary>
    public IReadOnlyList<FieldValue> Apply(IEnumerable<FieldValue> fields)
    {
        if (fields is null) throw new ArgumentNullException(nameof(fields));

        // A field counts as the item's own value when it carries a stored order; OwnValuesOnly
        // drops every field without one.
        IEnumerable<FieldValue> result = Inheritance is ContentFieldInheritance.OwnValuesOnly
            ? fields.Where(static field => field.StoredOrder is not null)
            : fields;

        // Own values move to the front, sorted by stored order, and the rest follow in the order
        // they came. For example, orders [null, 2, 1] come out as 1, 2, null.
        if (Order == ContentFieldOrder.OwnValuesFirst)
        {
            result = result
                .Where(static field => field.StoredOrder is not null)
                .OrderBy(static field => field.StoredOrder)
                .Concat(result.Where(static field => field.StoredOrder is null));
        }

        // The query is lazy and reads fields twice, once for each Where, so it is run here, once,
        // while the source is still valid.
        return result.ToList();
    }

    /// <summary>Effective, ordered, no native spellings.</summary>
    public static ContentFieldListing Default { get; } = new();
}

/// <summary>Whose shape a fields read describes.</summary>
public enum ContentFieldInheritance
{
    /// <summary>The item's own shape plus every value it resolves through
    /// composition and inheritance (default).</summary>
    Effective = 0,

    /// <summary>Only the item's own field records.</summary>
    OwnValuesOnly = 1
}
