namespace Ixrovik.Magnolia.Protocol.Canonical;

using System.Collections.Generic;

/// <summary>
/// One property of a canonical node.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="Values"/> holds the property's ordered values, each a
/// <see cref="CanonicalValue"/>. A single-valued property carries a list of one value;
/// a multi-valued property carries its values in order.
/// <paramref name="Multiple"/> distinguishes a single-valued property from a multi-valued
/// property holding one value (CANONICAL.md: "single-valued vs a multi-valued property
/// holding one value"). See protocol/CANONICAL.md.
/// </para>
/// </remarks>
/// <param name="Name">The bare property name.</param>
/// <param name="Type">The canonical property-type name, or <c>null</c> if it cannot be named.</param>
/// <param name="Multiple"><c>true</c> for a multi-valued property.</param>
/// <param name="Values">The ordered values.</param>
public sealed record CanonicalProperty(
    string Name,
    string? Type,
    bool Multiple,
    IReadOnlyList<CanonicalValue> Values);
