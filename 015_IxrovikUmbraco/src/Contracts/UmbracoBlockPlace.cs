using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Where one block stands on a page: the page, the block property holding it and the culture
/// that property value is kept in (null when invariant), the block's content key and element
/// type, its own values, the cultures it is exposed in, and whether the property's value held
/// a content entry for it. <paramref name="InRichText"/> says the block sits in a rich text
/// value's blocks rather than in a block list or grid.
/// </summary>
internal sealed record UmbracoBlockPlace(
    UmbracoItem Document,
    UmbracoPropertyInfo Property,
    string? PropertyCulture,
    Guid BlockKey,
    Guid ElementTypeId,
    IReadOnlyList<UmbracoValue> Values,
    IReadOnlyList<string?> Exposes,
    bool HasContent,
    bool InRichText = false);
