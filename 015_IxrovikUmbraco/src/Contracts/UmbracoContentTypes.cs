using System.Text;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Security;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

internal sealed class UmbracoContentTypes : IContentTypes
{
    internal const string TreePickerStartPrefix = "start-node:";

    private readonly UmbracoStoreReads _reads;
    private readonly UmbracoReader _reader;
    private readonly IContentAccess _access;

    public UmbracoContentTypes(UmbracoStoreReads reads, UmbracoReader reader, IContentAccess access)
    {
        _reads = reads ?? throw new ArgumentNullException(nameof(reads));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    public ContentTypeView? DescribeTypeOf(ContentRef reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A reference from another store, or the root, has no content type, so both answer null
        // rather than throw.
        if (!StringComparer.Ordinal.Equals(reference.StoreId, _reads.StoreId)
            || UmbracoStoreIds.IsRoot(reference.ItemId))
        {
            return null;
        }

        if (!_access.MayRead(reference, null))
        {
            return null;
        }

        // Block items are tried before the store row; they are element types, so their type is
        // looked up as a document type (media false).
        var block = UmbracoBlockItems.Find(_reads, _reader, reference.ItemId, reference.Locale, "DescribeTypeOf");
        if (block is not null)
        {
            return View(Type(block.Entry.ContentTypeKey, false));
        }

        var item = _reads.Point(_reader, reference.ItemId, "DescribeTypeOf");
        return item is null ? null : View(Type(item.TypeId, item.Kind == UmbracoItemKind.Media));
    }

    public ContentTypeView? DescribeType(string storeId, string typeKey)
    {
        if (!StringComparer.Ordinal.Equals(storeId, _reads.StoreId) || !Guid.TryParse(typeKey, out var type))
        {
            return null;
        }

        // The key names exactly one type, global in Umbraco — no host has to tell us
        // whether it is a document type or a media type (MV-02). The cache materialises
        // whichever it is.
        return View(Type(type));
    }

    public IReadOnlyList<ContentTypeOption> CreatableUnder(ContentRef parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        if (!StringComparer.Ordinal.Equals(parent.StoreId, _reads.StoreId)
            || UmbracoStoreIds.IsRoot(parent.ItemId))
        {
            return [];
        }

        // Creatable types describe the editor's current write, so they are gated by the
        // editor's read of the item that would receive it (LC-14).
        if (!_access.MayRead(parent))
        {
            return [];
        }

        // Whether the parent is a document or media is read from its row, because
        // AllowedChildrenOf is per kind: folders and the three media subtypes are the
        // media children of a media item, an ordinary document type is a document
        // child, and neither set applies to the other.
        var item = _reads.Point(_reader, parent.ItemId, "CreatableUnder");
        var parentType = item is null ? null : Type(item.TypeId, item.Kind == UmbracoItemKind.Media);
        if (parentType is null)
        {
            return [];
        }

        // Refill only when at least one allowed child type is missing from the cache; a fully
        // cached list needs no catalogue read.
        if (parentType.AllowedChildren.Any(id => _reads.Types.Find(id) is null))
        {
            // One catalogue read for every slot a partly-cached pass missed. VS-04 asks
            // for the types an item may be created under; degrading that list to "no
            // creatable children" because one cached slot was evicted between calls is
            // a wrong answer to a question that has a right one.
            _ = UmbracoStoreReads.Run(async () =>
            {
                await _reads.Types.EnsureAllowedChildrenAsync(parentType).ConfigureAwait(false);
                return 0;
            });
        }

        // Children the refill still cannot find are dropped rather than failing the whole list.
        return parentType.AllowedChildren
            .Select(_reads.Types.Find)
            .Where(t => t is not null)
            .Select(t => new ContentTypeOption(t!.Key, t.Name, UmbracoIcons.OfType(t)))
            .ToList();
    }

    public string? TypeKeyOf(string storeId, Guid nativeTypeId)
    {
        // Guid.Empty is never a type, so it answers null without touching the cache.
        if (!StringComparer.Ordinal.Equals(storeId, _reads.StoreId) || nativeTypeId == Guid.Empty)
        {
            return null;
        }

        // Direct and reverse are the same read (05-review.md VS-02): the document-type
        // cache is the whole mapping. The GUID is global in Umbraco, so there is no kind
        // to supply — a detached or deleted type simply has no key.
        return Type(nativeTypeId)?.Key;
    }

    public bool DescendsFrom(string storeId, string typeKey, string baseTypeKey)
    {
        // Umbraco has no schema inheritance (03-umbraco.md MV-03), so there is no
        // relationship to report.
        return false;
    }

    public bool IsOfWellKnownType(string storeId, string typeKey, ContentWellKnownType wellKnown)
    {
        if (!StringComparer.Ordinal.Equals(storeId, _reads.StoreId) || !Guid.TryParse(typeKey, out var type))
        {
            return false;
        }

        // Any well-known type not listed answers false, as does a key that is not a GUID.
        return wellKnown switch
        {
            ContentWellKnownType.MediaFolder => type == UmbracoContentBrowse.FolderMediaType,
            ContentWellKnownType.Image => type == ImageMediaType,
            ContentWellKnownType.Video => type == VideoMediaType,
            ContentWellKnownType.File =>
                type == FileMediaType || type == ImageMediaType || type == VideoMediaType,
            _ => false
        };
    }

    private UmbracoTypeInfo? Type(Guid id, bool? media = null)
    {
        if (id == Guid.Empty)
        {
            return null;
        }

        var cached = _reads.Types.Find(id);
        // A cached type is reused only when every property's data type is cached too; otherwise
        // the fields would come out Unsupported, so a partial entry triggers a refill.
        if (cached is not null && cached.Properties.All(p => _reads.Types.DataType(p.DataTypeId) is not null))
        {
            return cached;
        }

        // A cold cache is filled behind the synchronous contract: the document-type
        // catalogue unless the caller says media, then the media-type catalogue unless
        // the caller says document and only while the type is still missing.
        _ = UmbracoStoreReads.Run(async () =>
        {
            // media null means the kind is unknown: the document catalogue is tried first and the
            // media catalogue only if the type is still missing afterwards, so a known kind costs
            // one read.
            if (media != true)
            {
                await _reads.Types.EnsureAsync([id], [], true).ConfigureAwait(false);
            }

            if (media is not false && _reads.Types.Find(id) is null)
            {
                await _reads.Types.EnsureAsync([], [id], true).ConfigureAwait(false);
            }

            return 0;
        });

        // Read again after the fill rather than returning the earlier lookup; null here means
        // neither catalogue holds the key.
        return _reads.Types.Find(id);
    }

    private ContentTypeView? View(UmbracoTypeInfo? type)
    {
        if (type is null)
        {
            return null;
        }

        var fields = type.Properties
            .Select(property => FieldOf(type, property))
            .ToList();

        return new ContentTypeView(
            _reads.StoreId,
            new ContentSchemaSummary(type.Key, type.Name),
            type.Alias,
            fields,
            UmbracoIcons.OfType(type));
    }

    private ContentTypeFieldView FieldOf(UmbracoTypeInfo type, UmbracoPropertyInfo property)
    {
        var dataType = _reads.Types.DataType(property.DataTypeId);
        var shape = dataType is null ? null : UmbracoFieldKinds.Of(dataType);

        // A missing data type, a read-only role and an unrecognised shape all map to Unsupported;
        // composition and rich text override the shape's own kind.
        var kind = shape?.Role switch
        {
            null => ContentFieldKind.Unknown,
            UmbracoFieldRole.Composition => ContentFieldKind.Layout,
            UmbracoFieldRole.RichText => ContentFieldKind.RichText,
            UmbracoFieldRole.ReadOnly => ContentFieldKind.Unknown,
            _ => shape!.Kind
        };
        // Captured so the Validation delegate closes over this property's rules and not a later
        // loop value.
        var validation = property.Validation;

        // Required is true only for invariant properties; a culture-varying property is reported
        // as not required regardless of Mandatory.
        return new ContentTypeFieldView(
            property.Id,
            property.Alias,
            kind,
            EditorKeyOf(kind, shape),
            property.Name,
            dataType?.Name,
            kind is ContentFieldKind.Reference or ContentFieldKind.ReferenceList
                ? LookupSourceOf(dataType)
                : null,
            null,
            isShared: !property.VariesByCulture,
            isUnversioned: false,
            // Only a mandatory or pattern-checked property carries a validation.
            validation: () => validation is not null
                && (validation.Mandatory || !string.IsNullOrEmpty(validation.RegEx))
                ? new ContentFieldValidation(
                    validation.Mandatory,
                    validation.RegEx,
                    validation.RegExMessage ?? validation.MandatoryMessage)
                : null,
            presentation: () => new ContentFieldPresentation(
                string.IsNullOrWhiteSpace(property.Name) ? property.Alias : property.Name,
                property.Section,
                property.Section is null ? null : property.SectionOrder,
                property.Order,
                string.IsNullOrWhiteSpace(property.Description) ? null : property.Description),
            allowedValues: shape is not null && shape.Role == UmbracoFieldRole.Field
                ? shape.AllowedValues
                : null,
            linkTargets: kind is ContentFieldKind.Reference or ContentFieldKind.ReferenceList
                ? LinkTargetsOf(dataType)
                : null,
            null,
            linkParts: kind == ContentFieldKind.Link ? UmbracoValueCodec.LinkParts : null
        );
    }

    /// <summary>The foreign lane's `editor` key for a field (MV-04, L-04, L-11).</summary>
    internal static string EditorKeyOf(ContentFieldKind kind, UmbracoFieldShape? shape)
    {
        // A Text with its own values keeps Umbraco's editor key instead of the kit's
        // generic one; every other kind falls back to it only where the kit has none.
        var key = kind == ContentFieldKind.Text && shape?.AllowedValues is not null
            ? null
            : FieldEditorKeys.Of(kind);
        // "unknown" is the last resort when neither the kit nor Umbraco supplies an editor key.
        return key ?? shape?.EditorAlias ?? "unknown";
    }

    /// <summary>Names a treePicker's start node as its opaque source token.</summary>
    internal static string? TreePickerStartSourceOf(Guid startNode)
        => TreePickerStartPrefix + startNode.ToString("D");

    /// <summary>
    /// The start node a <see cref="TreePickerStartPrefix"/> token names, or null.
    /// Strict, because the token reaches here from a host: it must be how
    /// <see cref="TreePickerStartSourceOf"/> minted it — the prefix, 32 hex digits, no
    /// whitespace, no braces, and not the empty GUID (which Umbraco writes for "no
    /// start node"). `Guid.Parse` alone would accept every one of those spellings.
    /// </summary>
    internal static Guid? TreePickerStartOf(string? source)
    {
        // Ordinal prefix match and exact "D" format: "start-node:" followed by a hyphenated
        // lowercase-or-uppercase 36-character GUID parses; braces, padding or the empty GUID
        // return null.
        if (source is null
            || !source.StartsWith(TreePickerStartPrefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(source[TreePickerStartPrefix.Length..], "D", out var guid)
            || guid == Guid.Empty)
        {
            return null;
        }

        return guid;
    }

    /// <summary>
    /// The source token of a tree picker's fixed start node, or null.
    /// </summary>
    /// <remarks>
    /// Only a content- or media-rooted <c>Umbraco.MultiNodeTreePicker</c> with a fixed
    /// start node names a source; any other root is omitted (L-65) and a host falls
    /// back to its default browse.
    /// </remarks>
    private static string? LookupSourceOf(UmbracoDataType? dataType)
    {
        // Only this editor alias carries a startNode configuration; content and media pickers
        // browse from the default root.
        if (dataType?.EditorAlias != "Umbraco.MultiNodeTreePicker")
        {
            return null;
        }

        // A startNode that is absent or not a JSON object names no source.
        if (dataType.Config("startNode") is not { ValueKind: System.Text.Json.JsonValueKind.Object } start)
        {
            return null;
        }

        // A missing type property is allowed through and treated as content; only an explicit
        // other root type is rejected.
        if (start.TryGetProperty("type", out var typeElement)
            && typeElement.GetString() is not ("content" or "media"))
        {
            return null;
        }

        // A dynamic root is resolved from the environment, not a fixed node, so it
        // names no source.
        if (start.TryGetProperty("dynamicRoot", out var dynamicRootElement)
            && dynamicRootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        // An absent or empty id, and the empty GUID Umbraco writes for "no start node",
        // name no source either.
        if (!start.TryGetProperty("id", out var idElement)
            || idElement.ValueKind != System.Text.Json.JsonValueKind.String
            || !Guid.TryParse(idElement.GetString(), out var startGuid)
            || startGuid == Guid.Empty)
        {
            return null;
        }

        return TreePickerStartSourceOf(startGuid);
    }

    /// <summary>
    /// A picker's browsing rules: which catalogue it references and which types it may
    /// pick, from Umbraco's own configuration (05-review.md PE-05).
    /// </summary>
    private ContentLinkTargets? LinkTargetsOf(UmbracoDataType? dataType)
    {
        if (dataType is null)
        {
            return null;
        }

        if (dataType.EditorAlias == "Umbraco.ContentPicker")
        {
            // Content and media pickers restrict no types, so the target list is empty.
            return new ContentLinkTargets(ContentReferenceKind.Entry, [], true);
        }

        if (dataType.EditorAlias == "Umbraco.MediaPicker3")
        {
            return new ContentLinkTargets(ContentReferenceKind.Asset, [], true);
        }

        if (dataType.EditorAlias != "Umbraco.MultiNodeTreePicker")
        {
            return null;
        }

        var start = dataType.Config("startNode");
        // The reference kind is Media only when startNode is an object whose type is exactly
        // "media"; anything else, including a missing startNode, defaults to Document.
        var kind = start is { ValueKind: System.Text.Json.JsonValueKind.Object } startElement
                   && startElement.TryGetProperty("type", out var typeElement)
                   && typeElement.GetString() == "media"
            ? ContentReferenceKind.Asset
            : ContentReferenceKind.Entry;

        // The filter lists the allowed type keys: one that does not parse is skipped,
        // one the cache does not know keeps no name.
        var filter = dataType.Config("filter");
        // Example: a filter of "a, ,b" with a and b valid GUIDs yields two targets; an empty entry
        // is removed, and a non-GUID or empty-GUID entry is dropped.
        var targets = filter is { ValueKind: System.Text.Json.JsonValueKind.String } filterElement
            ? filterElement.GetString()!
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(key => Guid.TryParse(key, out var guid) && guid != Guid.Empty ? (Guid?)guid : null)
                .Where(typeId => typeId is not null)
                .Select(typeId => new ContentLinkTargetType(typeId!.Value.ToString("D"), _reads.Types.Find(typeId.Value)?.Name))
                .ToList()
            : [];
        // An empty target list means any type of that kind may be picked.
        return new ContentLinkTargets(kind, targets, true);
    }

    // Umbraco's built-in media type keys (03-umbraco.md MV-05).
    internal static readonly Guid ImageMediaType = new("cc07b313-0843-4aa8-bbda-871c8da728c8");

    internal static readonly Guid FileMediaType = new("4c52d8ab-54e6-40cd-999c-7a5f24903e4d");
    internal static readonly Guid VideoMediaType = new("f6c515bb-653c-4bdc-821c-987729ebe327");
}
