using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Schema context of the page decides which fields and component types may be edited; when the page
/// has none, the agent's own context or Schemas list decides. Each check reports a refusal through
/// error, and the reference overloads first resolve the ancestor page.
/// </summary>
public interface ISchemaRestrictionGuard
{
    /// <summary>
    /// Returns true if editing/writing the target field is allowed by the page's
    /// schema context (or by agent context, if no schema context exists).
    /// </summary>
    bool IsFieldAllowed(Ixrovik.Content.ContentItemDescriptor targetItem, Ixrovik.Content.ContentFieldDescriptor targetField, out string error);

    /// <summary>
    /// Filters fields down to those allowed by the page's schema context (or agent context if none).
    /// </summary>
    List<Ixrovik.Content.ContentFieldDescriptor> FilterAllowedFields(Ixrovik.Content.ContentItemDescriptor targetItem, IEnumerable<Ixrovik.Content.ContentFieldDescriptor> fields);

    /// <summary>
    /// Returns true if the placeholder personalization layout allows adding the provided component type.
    /// Applies to any WithPlaceholders item — the page (through its Render
    /// Pipeline schema context) or a standalone composed parent (e.g. a
    /// tenant container): the bare key then resolves against the item's own
    /// layout field.
    /// </summary>
    bool IsComponentTypeAllowed(Ixrovik.Content.ContentItemDescriptor pageItem, string placeholderKey, Guid componentTypeId, string componentTypeName, out string error);

    /// <summary>
    /// Filters component types to those allowed by the placeholder personalization layout.
    /// </summary>
    List<Ixrovik.ComponentProviders.ComponentType> FilterAllowedComponentTypes(Ixrovik.Content.ContentItemDescriptor pageItem, string placeholderKey, IEnumerable<Ixrovik.ComponentProviders.ComponentType> componentTypes);

    /// <summary>
    /// ComponentReference overload of
    /// <see cref="FilterAllowedComponentTypes(ContentItemDescriptor,string,IEnumerable{ComponentType})"/>
    /// for callers without a loaded page descriptor — resolves the provider-
    /// eligible ancestor page before the layout-allowlist policy runs.
    /// </summary>
    List<Ixrovik.ComponentProviders.ComponentType> FilterAllowedComponentTypes(
        Ixrovik.ComponentProviders.ContentItemReference pageReference,
        string pageTypeKey,
        string placeholderKey,
        IEnumerable<Ixrovik.ComponentProviders.ComponentType> componentTypes);

    /// <summary>
    /// ComponentReference overload of
    /// <see cref="IsComponentTypeAllowed(ContentItemDescriptor,string,Guid,string,out string)"/>
    /// for callers without a loaded page descriptor.
    /// </summary>
    bool IsComponentTypeAllowed(
        Ixrovik.ComponentProviders.ContentItemReference pageReference,
        string pageTypeKey,
        string placeholderKey,
        Guid componentTypeId,
        string componentTypeName,
        out string error);

    /// <summary>
    /// Type-based overload of <see cref="FilterAllowedFields(ContentItemDescriptor, IEnumerable{ContentFieldDescriptor})"/>
    /// for handlers that read fields through an EditSession rather than by MainItem.
    /// Returns the supplied fields allowed by the target type's page schema context.
    /// When no schema context applies (or no fields supplied), the agent's Schemas list
    /// determines the outcome.
    /// </summary>
    List<ContentFieldDescriptor> FilterAllowedFields(string storeId, Guid itemId, string locale, int version, string targetTypeKey, IEnumerable<ContentFieldDescriptor> fields);
}
