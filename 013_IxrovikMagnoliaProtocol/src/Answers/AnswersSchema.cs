using System.Collections.Generic;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One field of an answers form.
/// </summary>
public sealed record SchemaField(
    string Path,
    string Kind,
    bool I18n,
    bool Required,
    bool ReadOnly,
    string? Label = null,
    string? Workspace = null,
    string? RootPath = null,
    string? ItemKind = null,
    string? FileNode = null,
    string? FileNodeType = null,
    string? Structure = null,
    string? StoredIn = null,
    string? NodeName = null,
    string? EntryBase = null,
    int? MinItems = null,
    int? MaxItems = null,
    bool? Orderable = null,
    bool? Removable = null,
    string? Help = null,
    string? Section = null,
    int? SectionOrder = null);

/// <summary>
/// One form block: an ordered list of fields.
/// </summary>
public sealed record SchemaForm(string Id, IReadOnlyList<SchemaField> Fields);

/// <summary>
/// A declared language: code + per-language storage suffix.
/// </summary>
public sealed record SchemaLocale(string Code, string Suffix);

/// <summary>
/// One entry type of the node-type lattice.
/// </summary>
public sealed record SchemaNodeType(string Name, IReadOnlyList<string> Supertypes, bool Owned);

/// <summary>
/// An aspect's owned-node-type rule: the node types it allows.
/// </summary>
public sealed record SchemaOwnedRule(IReadOnlyList<string> Types);
