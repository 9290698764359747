using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ixrovik.Magnolia.Protocol.Requests;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// One property a part changed: the field and its id, the locale, the property's name, and the property's before and after
/// values (`null` on a side where the property is absent).  A file property also carries a <see cref="MagnoliaFileChange"/>.
/// </summary>
internal sealed record MagnoliaPropertyChange(
    string Field,
    Guid FieldId,
    string Locale,
    string Property,
    PropertyWrite? Before,
    PropertyWrite? After,
    MagnoliaFileChange? File = null
)
{
    /// <summary>
    /// Spells one side into a string: a multi-valued property's <see cref="PropertyWrite.Values"/> as one compact JSON array,
    /// otherwise its <see cref="PropertyWrite.Value"/>; `null` for no property.
    /// </summary>
    public static string? Spelled(PropertyWrite? property)
    {
        // Values wins over Value: a property with both set spells as the array, so multi-valued
        // and single-valued spellings stay distinct.
        var values = property?.Values;
        return values is not null
            ? JsonSerializer.Serialize(values, (JsonSerializerOptions?)null)
            : property?.Value;
    }

    /// <summary>The before spelling; for a file, the file change's own before value.</summary>
    public string? SpelledBefore => File is not null ? File.Before : Spelled(Before);

    /// <summary>
    /// The after spelling; for a file, its `workspace:uuid`, or `null` when the file change has no after.
    /// </summary>
    public string? SpelledAfter
    {
        get
        {
            // For a file, the after spelling never falls back to the plain After write, even when
            // one is set. A file change without an after spells as null, matching Removes.
            var file = File?.After;
            // For example, a file in workspace "dam" with uuid u spells as "dam:u", the same
            // workspace:uuid form the file change's Before holds.
            return file is not null ? $"{file.Workspace}:{file.Uuid}" : File is not null ? null : Spelled(After);
        }
    }

    /// <summary>A removal — nothing is left in the property's place.</summary>
    public bool Removes => File is not null ? File.After is null : After is null;
}
