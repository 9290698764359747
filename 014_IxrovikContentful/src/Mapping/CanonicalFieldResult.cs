using System.Diagnostics.CodeAnalysis;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// The outcome of mapping one Contentful field to a canonical <see cref="FieldValue"/>.
/// Either <see cref="IsCovered"/> (with a canonical value) or uncovered (with a
/// <see cref="Reason"/> naming why).
/// </summary>
public sealed class CanonicalFieldResult
{
    /// <summary>
    /// The constructor is private, so only Covered and Uncovered create results. Each result sets
    /// exactly one of Value and Reason.
    /// </summary>
    private CanonicalFieldResult(FieldValue? value, string? reason)
    {
        Value = value;
        Reason = reason;
    }

    public static CanonicalFieldResult Covered(FieldValue value) => new(value, null);

    public static CanonicalFieldResult Uncovered(string reason) => new(null, reason);

    /// <summary>
    /// Coverage depends on Value alone. These attributes tell the compiler that Value is non-null
    /// when true, and Reason is non-null when false.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Reason))]
    public bool IsCovered => Value is not null;

    /// <summary>The canonical value when <see cref="IsCovered"/>; otherwise <c>null</c>.</summary>
    public FieldValue? Value { get; }

    /// <summary>Why the field is uncovered, or <c>null</c> when covered.</summary>
    public string? Reason { get; }
}
