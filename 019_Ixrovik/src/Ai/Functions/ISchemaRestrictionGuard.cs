using Ixrovik.ComponentProviders;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Field checks take a fallbackPageItem alongside the target item, while component-type checks are
/// scoped to a page and one placeholder key. The bool checks return their reason through error.
/// </summary>
public interface ISchemaRestrictionGuard
{
    /// <summary>
    /// Returns true if a field is allowed by schema.Json.
    /// When schema.Json is invalid/unavailable, allows everything.
    /// </summary>
    bool IsFieldAllowed(Item targetItem, Field targetField, Item fallbackPageItem, out string error);

    /// <summary>
    /// Filters the supplied field list down to schema.Json-allowed fields. When schema.Json is
    /// invalid/unavailable, returns the input unchanged. Used by paths like move_field_content
    /// that already have Field objects in hand.
    /// </summary>
    List<Field> FilterAllowedFields(Item targetItem, IEnumerable<Field> fields, Item fallbackPageItem);

    /// <summary>
    /// Returns true if a component type (template) is allowed by schema.Json for the specific placeholder.
    /// When schema.Json is invalid/unavailable, allows everything.
    /// </summary>
    bool IsComponentTypeAllowed(
        Item pageItem,
        string placeholderKey,
        Guid componentTypeId,
        string componentTypeName,
        out string error);

    /// <summary>
    /// Filtering counterpart for component types; unlike the single check, it reports no error
    /// text.
    /// </summary>
    List<ComponentType> FilterAllowedComponentTypes(
        Item pageItem,
        string placeholderKey,
        IEnumerable<ComponentType> componentTypes);
}
