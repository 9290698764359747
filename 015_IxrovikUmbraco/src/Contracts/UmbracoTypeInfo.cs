using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Snapshot of one content type / media type / element type.
///
/// Properties holds the type's own properties. Compositions and Bases hold the ids of the
/// types it is composed of and derives from; AllowedChildren holds the ids of the types
/// that may be created beneath it.
/// </summary>
internal sealed record UmbracoTypeInfo(
    Guid Id,
    string Alias,
    string Name,
    string Icon,
    bool IsElement,
    bool IsMedia,
    bool VariesByCulture,
    Guid? Collection,
    IReadOnlyList<UmbracoPropertyInfo> Properties,
    IReadOnlyList<Guid> AllowedChildren,
    IReadOnlyList<Guid> Compositions,
    IReadOnlyList<Guid> Bases)
{
    /// <summary>Stable key: the Id in "D" format.</summary>
    public string Key => Id.ToString("D");

    /// <summary>
    /// Matches the alias case-insensitively, and returns the first match in Properties order when
    /// several aliases differ only in case. Returns null when no property matches.
    /// </summary>
    public UmbracoPropertyInfo? Property(string alias)
        => Properties.FirstOrDefault(p => string.Equals(p.Alias, alias, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null when no property has this id, including when Properties is empty.
    /// </summary>
    public UmbracoPropertyInfo? Property(Guid id)
        => Properties.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Set through an initializer, not the positional constructor, so it is false unless the
    /// creator sets it.
    /// </summary>
    public bool AllowedAsRoot { get; init; }

    public Guid? DefaultTemplate { get; init; }
}
