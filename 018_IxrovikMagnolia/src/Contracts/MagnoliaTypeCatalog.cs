/*
 * Builds an ordinal, key-addressed catalog of type descriptions from a MagnoliaSchema. It
 * registers one type per template, one per content type (keyed with ContentTypePrefix), one per
 * asset type, one for folders, and one per edited structured field, recursively. Each type is
 * indexed both by key and by the Guid that MagnoliaItemIds.Type derives from that key, so either
 * lookup returns the same instance. KeyOf maps a node to its registration key, and TypeOf resolves
 * that key, falling back to a form-less placeholder.
 */
using System.Globalization;

using Ixrovik.Magnolia.Codecs;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

internal sealed class MagnoliaTypeCatalog
{
    public const string ContentTypePrefix = "content-type:";
    public const string FolderKey = "mgnl:folder";

    private readonly MagnoliaSchema _schema;
    /// <summary>
    /// Add overwrites, so a later registration with an equal key replaces an earlier one in both
    /// indexes; the constructor's order decides which one wins.
    /// </summary>
    private readonly Dictionary<string, MagnoliaTypeInfo> _types = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, MagnoliaTypeInfo> _byNativeId = [];
    private readonly HashSet<string> _listNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps the type id of a multi structure's copy type key back to that multi structure.
    /// </summary>
    private readonly Dictionary<Guid, MagnoliaStructuredField> _copyOffers = [];

    public MagnoliaTypeCatalog(MagnoliaSchema schema)
    {
        _schema = schema ?? throw new ArgumentNullException(nameof(schema));

        foreach (var template in schema.Templates)
        {
            var form = schema.FormOfTemplate(template.Id);
            var structures = MagnoliaStructuredField.Of(form);

            // Only templates carry the schema template, which IsComponent reads; parts found in
            // the template's form are registered right after it.
            Add(new MagnoliaTypeInfo(template.Id, NameOf(template.Id), form?.Id, FieldsOf(form, structures), template, Structures: structures));
            AddParts(structures);
        }

        foreach (var contentType in schema.ContentTypes)
        {
            var form = schema.FormOfContentType(contentType);
            var structures = MagnoliaStructuredField.Of(form);

            Add(new MagnoliaTypeInfo(
                ContentTypePrefix + contentType.Id, NameOf(contentType.Id), form?.Id, FieldsOf(form, structures, entry: true), null, Structures: structures));
            AddParts(structures);
        }

        foreach (var assetType in MagnoliaAssetTypes.Keys)
        {
            Add(new MagnoliaTypeInfo(
                assetType,
                MagnoliaAssetTypes.NameOf(assetType),
                null,
                [MagnoliaAssetTypes.FileField]));
        }

        // A folder has no data of its own, so it contributes an empty schema with no form.
        Add(new MagnoliaTypeInfo(FolderKey, "Folder", null, []));
    }

    public IReadOnlyCollection<MagnoliaTypeInfo> All => _types.Values;

    public MagnoliaTypeInfo? Find(string? key) => key is not null && _types.TryGetValue(key, out var type) ? type : null;

    public MagnoliaTypeInfo? Find(Guid nativeId) => _byNativeId.TryGetValue(nativeId, out var type) ? type : null;

    public IReadOnlySet<string> ListFieldNames => _listNames;

    public MagnoliaStructuredField? FindCopyOffer(Guid nativeId) => _copyOffers.GetValueOrDefault(nativeId);

    public string KeyOf(MagnoliaNode node)
    {
        // A Part node whose Part is null falls through to the later checks instead of being keyed
        // as a part.
        if (node.Kind == MagnoliaNodeKind.Part && node.Part is not null)
        {
            return node.Part.Field.PartTypeKey;
        }

        if (node.Kind == MagnoliaNodeKind.Asset)
        {
            return MagnoliaAssetTypes.KeyOf(node);
        }

        if (node.Kind == MagnoliaNodeKind.Folder)
        {
            return FolderKey;
        }

        if (node.Kind == MagnoliaNodeKind.Entry)
        {
            // An entry whose primary type maps to no content type in its workspace is keyed like
            // any other node below.
            var contentType = _schema.ContentTypeOf(node.Workspace, node.Record.PrimaryType);
            if (contentType is not null)
            {
                return ContentTypePrefix + contentType.Id;
            }
        }

        // A node is keyed by its template, and a node without one by its primary node type.
        return node.Record.Template is { Length: > 0 } template ? template : node.Record.PrimaryType;
    }

    public MagnoliaTypeInfo TypeOf(MagnoliaNode node)
    {
        var key = KeyOf(node);
        // The fallback is built on each call and never stored, so unknown keys do not grow the
        // catalog.
        return Find(key) ?? new MagnoliaTypeInfo(key, NameOf(key), null, []);
    }

    // The key's final segment is made readable by splitting it into capitalized words.
    public static string NameOf(string key)
    {
        // With no ':' or '/', LastIndexOfAny returns -1 and the whole key is used;
        // "mgnl:two-col_row" gives "two-col_row", then "Two Col Row". A key ending in a separator
        // returns itself, and a segment made only of '-' and '_' yields an empty name.
        var terminal = key[(key.LastIndexOfAny([':', '/']) + 1)..];
        if (terminal.Length == 0)
        {
            return key;
        }

        var words = terminal.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpper(word[0], CultureInfo.InvariantCulture) + word[1..]);
        return string.Join(' ', words);
    }

    private void Add(MagnoliaTypeInfo type)
    {
        _types[type.Key] = type;
        _byNativeId[MagnoliaItemIds.Type(type.Key)] = type;
    }

    private void AddParts(IReadOnlyList<MagnoliaStructuredField> structures)
    {
        // Structures that are not edited, and everything nested under them, are skipped; nested
        // structures are registered after their parent.
        foreach (var multi in structures.Where(static structure => structure.IsEdited))
        {
            // The part's fields are its leaf fields plus each nested structure turned into a json
            // field, merged and sorted by their Order values.
            var leaves = multi.Leaves.Concat(multi.Nested.Select(StructuredFieldOf)).OrderBy(static field => field.Order).ToArray();
            Add(new MagnoliaTypeInfo(multi.PartTypeKey, multi.DisplayName, multi.FormId, leaves, null, multi));

            if (multi.IsMulti)
            {
                _listNames.Add(multi.Name);
                _copyOffers[MagnoliaItemIds.Type(MagnoliaPartSlots.CopyTypeKeyOf(multi))] = multi;
            }

            AddParts(multi.Nested);
        }
    }

    /// <summary>
    /// Required and read-only are false; localization, label, id and order come from the structure,
    /// and Nested is set when it has a parent.
    /// </summary>
    private static MagnoliaFieldDefinition StructuredFieldOf(MagnoliaStructuredField structure)
        => new(structure.Name, "json", structure.OwnLocalized, false, false, structure.Label, structure.FieldId, structure.Order)
        { Structured = structure, Nested = structure.Parent is not null };

    private static IReadOnlyList<MagnoliaFieldDefinition> FieldsOf(SchemaForm? form, IReadOnlyList<MagnoliaStructuredField> structures, bool entry = false)
    {
        // A missing form, or a form with no fields, gives an empty field list.
        if (form?.Fields is not { } fields)
        {
            return [];
        }

        // Structure paths must be distinct here, since ToDictionary throws on a repeated key.
        var structured = structures.ToDictionary(static structure => structure.Path, StringComparer.Ordinal);

        // Only non-blank top-level paths are kept, and the first field per path wins; the index
        // counts kept fields, so paths "title", "a/b", "title", "body" give title at 0 and body at
        // 1.
        return fields.Where(static field => !string.IsNullOrWhiteSpace(field.Path) && !field.Path.Contains('/'))
            .GroupBy(static field => field.Path, StringComparer.Ordinal)
            .Select(static group => group.First())
            .Select((field, index) => new MagnoliaFieldDefinition(
                field.Path,
                field.Kind,
                field.I18n,
                field.Required,
                field.ReadOnly,
                field.Label,
                MagnoliaItemIds.Field(form.Id, field.Path),
                index,
                Link: MagnoliaLink.Of(field),
                NodeName: entry && field.Path == "name",
                File: MagnoliaFileNode.Of(field),
                Structured: structured.GetValueOrDefault(field.Path),
                Help: field.Help,
                Section: field.Section,
                SectionOrder: field.SectionOrder))
            .ToArray();
    }
}

internal sealed record MagnoliaTypeInfo(
    string Key,
    string Name,
    string? FormId,
    IReadOnlyList<MagnoliaFieldDefinition> Fields,
    SchemaTemplate? Template = null,
    MagnoliaStructuredField? Part = null,
    IReadOnlyList<MagnoliaStructuredField>? Structures = null)
{
    /// <summary>
    /// A part lists its nested structures, any other type the structures of its form, and otherwise
    /// nothing.
    /// </summary>
    public IReadOnlyList<MagnoliaStructuredField> PartFields => Part?.Nested ?? Structures ?? [];

    public bool IsPart => Part is not null;

    public bool HasForm => FormId is not null;

    public bool IsComponent => string.Equals(Template?.Type, "component", StringComparison.Ordinal);

    public MagnoliaFieldDefinition? Field(string name)
        => Fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.Ordinal));

    public MagnoliaFieldDefinition? Field(Guid fieldId)
        => Fields.FirstOrDefault(field => field.FieldId == fieldId);
}
