using System.Collections.Concurrent;
using Ixrovik.Umbraco.Codecs;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Content Schema Contract's cache over Umbraco's type and data-type
/// graph. Inherited structure is flattened along document and media type
/// compositions; data types are shared and read once per store.
/// </summary>
internal sealed class UmbracoTypeCatalog
{
    private readonly UmbracoGateways _service;
    private readonly ConcurrentDictionary<Guid, UmbracoTypeInfo> _types = new();
    private readonly ConcurrentDictionary<Guid, UmbracoDataType> _dataTypes = new();
    // Type ids with no document or media type behind them — a foreign type, or
    // a stale allowlist entry. Confirming the refusal once keeps a bad
    // configuration from becoming a request for every record that mentions it.
    private readonly ConcurrentDictionary<(Guid Id, bool Media), byte> _unknown = new();

    public UmbracoTypeCatalog(UmbracoGateways service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    private volatile IReadOnlyList<Guid>? _blockDataTypes;
    private int _reads;

    /// <summary>Management reads issued since the catalog was last forgotten.</summary>
    public int Reads => Volatile.Read(ref _reads);

    /// <summary>One held type, without loading anything.</summary>
    public UmbracoTypeInfo? Find(Guid typeId) => _types.TryGetValue(typeId, out var type) ? type : null;

    /// <summary>One held type, named by its key, without loading anything.</summary>
    public UmbracoTypeInfo? Find(string typeKey) => Guid.TryParse(typeKey, out var id) ? Find(id) : null;

    /// <summary>One held data type, without loading anything.</summary>
    public UmbracoDataType? DataType(Guid id) => _dataTypes.TryGetValue(id, out var type) ? type : null;

    /// <summary>A property's value row: its data type's editor, and from it the codec.</summary>
    public UmbracoFieldShape? ShapeOf(UmbracoPropertyInfo property)
    {
        var dataType = DataType(property.DataTypeId);
        return dataType is null ? null : UmbracoFieldKinds.Of(dataType);
    }

    /// <summary>Every held type, for a caller folding over a whole schema.</summary>
    public IReadOnlyCollection<UmbracoTypeInfo> Held => _types.Values.ToArray();

    /// <summary>Forget everything held.</summary>
    public void Forget()
    {
        _types.Clear();
        _dataTypes.Clear();
        _unknown.Clear();
        _blockDataTypes = null;
    }

    /// <summary>
    /// Every typed data type the block editors name — filtered per editor,
    /// because a store's data types number in the hundreds and one request per
    /// data type is exactly the fan-out the contract refuses.
    /// </summary>
    public async Task<IReadOnlyList<UmbracoDataType>?> BlockDataTypesAsync(bool fresh, CancellationToken cancellationToken)
    {
        // The cached id list is reused only while every id it names is still held; a data type
        // forgotten or never loaded forces a fresh filter pass.
        if (!fresh && _blockDataTypes is { } cached && cached.All(_dataTypes.ContainsKey))
        {
            return cached.Select(id => _dataTypes[id]).ToArray();
        }

        var management = _service.Management;
        var ids = new List<Guid>();
        foreach (var editor in UmbracoBlockThumbnails.BlockEditors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _reads);
            var page = await management.FilterDataTypesAsync(editor, 0, 100, cancellationToken).ConfigureAwait(false);
            // A filter page holds at most 100 items; with more than that the editor's data types
            // cannot be listed in one read, so the whole answer is null rather than a partial
            // list.
            if (page.Total > 100)
            {
                return null;
            }
            // The filter can return items of other editors, so only exact ordinal matches are
            // kept, and an id already listed by an earlier editor is not added twice.
            ids.AddRange(page.Items.Where(item => string.Equals(item.EditorAlias, editor, StringComparison.Ordinal))
                .Select(item => item.Id)
                .Where(id => !ids.Contains(id)));
        }

        // With fresh set every listed data type is read again, replacing what is held; otherwise
        // only ids not yet held are fetched.
        IEnumerable<Guid> unloaded = fresh ? ids : ids.Where(id => !_dataTypes.ContainsKey(id));
        // Data types are read in batches of 50, so 120 unloaded ids cost three requests.
        foreach (var batch in unloaded.Chunk(50))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _reads);
            var page = await management.GetDataTypesAsync(batch, cancellationToken).ConfigureAwait(false);
            foreach (var type in page.Items)
            {
                _dataTypes[type.Id] = type;
            }
        }

        _blockDataTypes = ids;
        // An id the batch read did not return is dropped from the result, though it stays in the
        // cached id list and so forces a reload next time.
        return ids.Where(_dataTypes.ContainsKey).Select(id => _dataTypes[id]).ToArray();
    }

    /// <summary>Hold one data type the caller retrieved itself.</summary>
    public void Keep(UmbracoDataType dataType)
    {
        ArgumentNullException.ThrowIfNull(dataType);
        _dataTypes[dataType.Id] = dataType;
    }

    /// <summary>
    /// Ensure the named types and, when asked, every data type they reference.
    /// </summary>
    public async Task EnsureAsync(
        IEnumerable<Guid> documentTypes,
        IEnumerable<Guid> mediaTypes,
        bool dataTypes = false,
        CancellationToken cancellationToken = default)
    {
        var service = _service;

        // Ids are snapshotted after Distinct so a lazy sequence is enumerated once for loading;
        // the later data-type pass enumerates the arguments again.
        foreach (var id in documentTypes.Distinct().ToArray())
        {
            await LoadAsync(service.Management, id, media: false, depth: 0, cancellationToken).ConfigureAwait(false);
        }
        foreach (var id in mediaTypes.Distinct().ToArray())
        {
            await LoadAsync(service.Management, id, media: true, depth: 0, cancellationToken).ConfigureAwait(false);
        }

        if (!dataTypes)
        {
            return;
        }

        // Only types that actually loaded contribute; an unknown id yields nothing rather than
        // failing.
        var needed = documentTypes.Concat(mediaTypes).Distinct().Select(Find).Where(t => t is not null)
            .SelectMany(t => t!.Properties.Select(p => p.DataTypeId)).Distinct().Where(id => !_dataTypes.ContainsKey(id)).ToArray();
        foreach (var id in needed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _reads);
            var dataType = await service.Management.GetDataTypeAsync(id, cancellationToken).ConfigureAwait(false);
            _dataTypes[id] = dataType;
        }
    }

    /// <summary>
    /// Ensure one type's allowed children — its document types for a document
    /// type, its media types for a media type.
    /// </summary>
    public Task EnsureAllowedChildrenAsync(UmbracoTypeInfo type, CancellationToken cancellationToken = default)
        => type.IsMedia
            ? EnsureAsync(Array.Empty<Guid>(), type.AllowedChildren, dataTypes: false, cancellationToken)
            : EnsureAsync(type.AllowedChildren, Array.Empty<Guid>(), dataTypes: false, cancellationToken);

    private async Task LoadAsync(
        UmbracoManagementGateway management,
        Guid id,
        bool media,
        int depth,
        CancellationToken cancellationToken)
    {
        // Guid.Empty, an already held type and a confirmed unknown id cost no request, which also
        // stops a composition cycle from reloading a type being built.
        if (id == Guid.Empty || _types.ContainsKey(id) || _unknown.ContainsKey((id, media)))
        {
            return;
        }
        // Depth counts composition hops from the requested type; beyond 16 the load fails rather
        // than recursing further.
        if (depth > 16)
        {
            throw new InvalidOperationException($"Umbraco type compositions nest deeper than 16 levels: {id}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        Interlocked.Increment(ref _reads);
        try
        {
            if (media)
            {
                var type = await management.GetMediaTypeAsync(id, cancellationToken).ConfigureAwait(false);
                var compositions = (type.Compositions ?? Array.Empty<UmbracoMediaTypeComposition>())
                    .Select(c => c.MediaType.Id).ToArray();
                // Compositions are loaded before this type is flattened, because Flatten reads
                // their already flattened properties and bases from the cache.
                foreach (var c in compositions)
                {
                    await LoadAsync(management, c, media: true, depth + 1, cancellationToken).ConfigureAwait(false);
                }
                _types[id] = Flatten(new UmbracoTypeInfo(
                    type.Id,
                    type.Alias,
                    type.Name,
                    type.Icon,
                    false,
                    true,
                    type.VariesByCulture,
                    null,
                    Own(type.Id, type.Properties ?? Array.Empty<UmbracoPropertyType>(), Array.Empty<UmbracoPropertyContainer>()),
                    (type.AllowedMediaTypes ?? Array.Empty<UmbracoAllowedMediaType>()).OrderBy(a => a.SortOrder).Select(a => a.MediaType.Id).ToArray(),
                    compositions,
                    (type.Compositions ?? Array.Empty<UmbracoMediaTypeComposition>())
                        .Where(c => c.CompositionType == "Inheritance").Select(c => c.MediaType.Id).ToArray())
                    { AllowedAsRoot = type.AllowedAsRoot });
                return;
            }

            {
                var type = await management.GetDocumentTypeAsync(id, cancellationToken).ConfigureAwait(false);
                var compositions = type.Compositions.Select(c => c.DocumentType.Id).ToArray();
                foreach (var c in compositions)
                {
                    await LoadAsync(management, c, media: false, depth + 1, cancellationToken).ConfigureAwait(false);
                }
                _types[id] = Flatten(new UmbracoTypeInfo(
                    type.Id,
                    type.Alias,
                    type.Name,
                    type.Icon,
                    type.IsElement,
                    false,
                    type.VariesByCulture,
                    null,
                    Own(type.Id, type.Properties, type.Containers),
                    type.AllowedDocumentTypes.OrderBy(a => a.SortOrder).Select(a => a.DocumentType.Id).ToArray(),
                    compositions,
                    type.Compositions.Where(c => c.CompositionType == "Inheritance").Select(c => c.DocumentType.Id).ToArray())
                { AllowedAsRoot = type.AllowedAsRoot, DefaultTemplate = type.DefaultTemplate?.Id });
            }
        }
        catch (UmbracoRefusedException ex) when (ex.Kind is UmbracoRefusalKind.NotFound)
        {
            // One refusal per id is definitive.
            _unknown[(id, media)] = 0;
        }
    }

    private static IReadOnlyList<UmbracoPropertyInfo> Own(
        Guid typeId,
        IReadOnlyList<UmbracoPropertyType> properties,
        IReadOnlyList<UmbracoPropertyContainer> containers)
    {
        var byId = containers.ToDictionary(c => c.Id);
        // A property's group is the innermost container that has a name: Block
        // Grid divides a row into tabs whose children are unnamed, each holding
        // the columns the block's properties actually live in — and a tab with
        // no columns of its own. A group whose row has no name names nothing.
        (string? Name, int Order) Group(UmbracoReference? container)
        {
            if (container is null || !byId.TryGetValue(container.Id, out var leaf))
            {
                // A property outside any known container sorts after every group and has no group
                // name.
                return (null, int.MaxValue);
            }
            var parent = leaf.Parent is not null && byId.TryGetValue(leaf.Parent.Id, out var up) ? up : null;
            // Order packs the parent's sort order into thousands and the child's into units: a
            // column 3 under tab 2 orders 2003, a top-level group 2 orders 2000. This holds only
            // while child sort orders stay below 1000.
            var level = parent is null ? leaf.SortOrder * 1000 : parent.SortOrder * 1000 + leaf.SortOrder;
            return (!string.IsNullOrWhiteSpace(leaf.Name) ? leaf.Name : parent?.Name, level);
        }
        return properties.Select(p =>
        {
            var (group, order) = Group(p.Container);
            return new UmbracoPropertyInfo(p.Id, p.Alias, p.Name, p.Description, p.DataType.Id, p.VariesByCulture, p.VariesBySegment, p.Validation, group, order, p.SortOrder, typeId);
        }).ToArray();
    }

    private UmbracoTypeInfo Flatten(UmbracoTypeInfo type)
    {
        var properties = new Dictionary<string, UmbracoPropertyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in type.Properties)
        {
            // A type's own properties are added first, so an alias it declares itself wins over
            // the same alias from a composition, compared case-insensitively.
            properties[property.Alias] = property;
        }
        foreach (var baseId in type.Compositions)
        {
            var baseType = Find(baseId);
            if (baseType is not null)
            {
                foreach (var property in baseType.Properties)
                {
                    // Among compositions the first listed wins a shared alias.
                    properties.TryAdd(property.Alias, property);
                }
            }
        }

        // Properties sort by group order, then their own order, then alias ordinally so ties come
        // out the same on every load.
        var all = properties.Values.OrderBy(p => p.SectionOrder).ThenBy(p => p.Order)
            .ThenBy(p => p.Alias, StringComparer.Ordinal).ToArray();
        // Bases become transitive: each direct base plus that base's already flattened bases,
        // deduplicated, so a chain A→B→C gives A both B and C.
        var bases = type.Bases.SelectMany(b => new[] { b }.Concat(Find(b)?.Bases ?? Array.Empty<Guid>())).Distinct().ToArray();
        return type with { Properties = all, Bases = bases };
    }
}
