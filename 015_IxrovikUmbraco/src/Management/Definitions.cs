/*
 * Immutable record types describing document and media tree entries, the type reference each
 * points to, their per-culture variant names and states, and property values whose payload is kept
 * as raw JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Ixrovik.Umbraco.Management;

public sealed record UmbracoTypeReference(
    Guid Id,
    string? Icon = null,
    UmbracoReference? Collection = null
);

public sealed record UmbracoTreeVariant(
    string Name,
    string Culture,
    string State
);

/// <summary>
/// Unlike media tree items, document items also carry IsProtected and an Ancestors list.
/// </summary>
public sealed record UmbracoDocumentTreeItem(
    Guid Id,
    UmbracoReference? Parent,
    bool HasChildren,
    bool NoAccess,
    bool IsTrashed,
    bool IsProtected,
    DateTimeOffset CreateDate,
    UmbracoTypeReference DocumentType,
    IReadOnlyList<UmbracoTreeVariant> Variants,
    IReadOnlyList<UmbracoReference> Ancestors
);

public sealed record UmbracoMediaTreeItem(
    Guid Id,
    UmbracoReference? Parent,
    bool HasChildren,
    bool NoAccess,
    bool IsTrashed,
    DateTimeOffset CreateDate,
    UmbracoTypeReference MediaType,
    IReadOnlyList<UmbracoTreeVariant> Variants
);

/// <summary>
/// Value stays an undeserialized JsonElement, so callers must check its ValueKind before converting
/// it.
/// </summary>
public sealed record UmbracoValue(
    string? Alias,
    string? Culture,
    string? Segment,
    string? EditorAlias,
    JsonElement Value
);
