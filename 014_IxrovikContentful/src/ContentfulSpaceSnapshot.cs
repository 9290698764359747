/*
 * Keeps an in-memory tree of one Contentful space. BuildCore turns delivery content types,
 * entries, assets and locales into Guid-keyed Node objects, plus path, sys-id, per-type, ledger
 * and blob indexes that are handed to the constructor. Once the snapshot is published, mutators
 * such as AddEntryNode, AdmitAsset, RemoveNode, RenameNode, MoveNode and the ApplyAcknowledged
 * methods keep all those indexes paired under the one `_mutation` lock. Readers take the same lock
 * and return clones, copies or projections. Retained raw field values feed display values, search
 * texts and an inverted link index, which is rebuilt lazily after InvalidateLinksLocked.
 * Off-clock, follow-failure and behind-since flags travel with graph and value reads.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful.Mapping;
using Ixrovik.Contentful.Reader;
using Ixrovik.Media;
using Microsoft.Extensions.Logging;

namespace Ixrovik.Contentful;

/// <summary>
/// Projection of one Contentful space, built whole and swapped atomically. Entries become
/// items under the content root or in per-type Blocks folders; content types become
/// templates; assets become media-root items.
/// </summary>
public sealed partial class ContentfulSpaceSnapshot
{
    /// <summary>
    /// Every item the snapshot holds, keyed by item id: the content root, the Blocks root, per-type
    /// Blocks folders, placed and unplaced entries, and asset items. Each `Children` list holds ids
    /// that are looked up in this same dictionary.
    /// </summary>
    private readonly Dictionary<Guid, Node> _nodes;
    /// <summary>
    /// Maps a lower-cased path to an item id. The keys are lower-cased with ToLowerInvariant and
    /// the dictionary uses the default comparer, so every lookup and removal must lower-case its
    /// key first. At build a duplicate path keeps its first holder. Later mutators write with the
    /// indexer, so the newest item takes the key.
    /// </summary>
    private readonly Dictionary<string, Guid> _pathIndex;
    /// <summary>
    /// Asset item ids. At build they are ordered by name, case-insensitively. Later admissions are
    /// appended at the end, so the list is no longer fully sorted after mutations.
    /// </summary>
    private readonly List<Guid> _mediaItems;
    /// <summary>
    /// Blob id to asset file facts, for asset items whose file resolved. CompleteAssetNode,
    /// RestoreNode and AdmitAsset register blobs here, and RemoveNode drops them.
    /// </summary>
    private readonly Dictionary<Guid, AssetMediaInfo> _blobs;
    /// <summary>
    /// Keyed by template-field item id, with one binding for each non-omitted field of each content
    /// type at build time. GetFieldBinding and ProjectEditable resolve a selected field id back to
    /// its content type and schema field through this map.
    /// </summary>
    private readonly Dictionary<Guid, ContentfulFieldBinding> _fieldBindings;
    /// <summary>
    /// Item id to entry sys id. At build this is the reverse of every entry id seen, including
    /// ledger entries and entries of unknown type that got no node.
    /// </summary>
    private readonly Dictionary<Guid, string> _entrySysIds;
    private readonly Dictionary<Guid, string> _assetSysIds;
    /// <summary>
    /// Once `_formerSysIds` holds this many records, RemoveNode clears the whole map before it
    /// records the next removal, so its size never exceeds this count.
    /// </summary>
    private const int MaxFormerSysIds = 100_000;
    /// <summary>
    /// Reverse of `_assetSysIds`, compared case-insensitively, so a link's asset sys id resolves to
    /// its item id in O(1).
    /// </summary>
    private readonly Dictionary<string, Guid> _assetIdsBySysId;
    private readonly Dictionary<Guid, CdaContentType> _typesByTemplateId;
    private readonly Dictionary<string, CdaContentType> _typesById;
    /// <summary>
    /// Every entry and asset the last fetch observed, including ledger entries this snapshot holds
    /// no node for. LinksTo and TryGetHasChildren use it to tell a known but unheld id apart from
    /// an unknown one.
    /// </summary>
    private readonly Dictionary<Guid, LedgerRecord> _ledgerById;
    /// <summary>
    /// Entry sys id to item id, case-insensitive. ResolveKnown and the value context use it to turn
    /// link targets into item ids.
    /// </summary>
    private readonly Dictionary<string, Guid> _entryIdsBySysId;
    /// <summary>
    /// Content type id to the entry item ids of that type. Lists can include ledger-only entries
    /// and tombstoned ids, so readers filter with `_tombstones`.
    /// </summary>
    private readonly Dictionary<string, List<Guid>> _entryIdsByType;
    // Owned-link inverted index; rebuilt from `_nodes` on the first graph read after any
    // mirror change. Holds every owner's rows, including rows targeting entries/assets this
    // snapshot doesn't hold.
    private LinkIndex? _linkIndex;
    /// <summary>
    /// Incremented by every InvalidateLinksLocked call. A node's cached link targets are reused
    /// only while the version recorded with them still equals this value.
    /// </summary>
    private long _ledgerVersion;
    /// <summary>
    /// ContentTypeId is null for assets, and also for restored entries whose template no longer
    /// maps to a type. UpdatedAt is stored in UTC.
    /// </summary>
    private sealed record LedgerRecord(string SysId, string? ContentTypeId, bool IsAsset, DateTimeOffset? UpdatedAt);
    private readonly ContentfulOptions _options;
    private readonly ILogger _logger;

    public const string SpaceRootTypeKey = "contentful:space";
    public const string SpaceRootTypeName = "Contentful Space";
    public const string MediaRootTypeKey = "contentful:media";
    public const string MediaRootTypeName = "Contentful Media";

    /// <summary>
    /// Asset field id whose object supplies the url, fileName, contentType and details (size, image
    /// width and height) that asset projection and file lookups read.
    /// </summary>
    internal const string AssetFileField = "file";
    internal const string AssetDescriptionField = "description";

    /// <summary>
    /// Per-template field analysis, built once in the constructor from the types known then. An
    /// item whose template has no shape gets empty display values, no search texts and no field
    /// link targets.
    /// </summary>
    private readonly Dictionary<Guid, TypeShape> _shapes;
    /// <summary>
    /// Case-insensitive lookup from any casing of a declared locale code to its declared spelling.
    /// TryAdd keeps the first spelling when two codes differ only by case.
    /// </summary>
    private readonly Dictionary<string, string> _declaredLocales;
    /// <summary>
    /// Resolves sys ids through this snapshot's own live indexes. Its closures read the
    /// dictionaries on each call, so admissions and removals after construction are seen.
    /// </summary>
    private readonly FieldValueContext _valueContext;

    /// <summary>
    /// Ids created through AddEntryNode. RemoveNode drops them again.
    /// </summary>
    private readonly HashSet<Guid> _acknowledgedCreations = [];
    /// <summary>
    /// Item id to (is-asset, sys id), recorded when RemoveNode drops an item, so ResolveFormerSysId
    /// can still answer after the node is gone.
    /// </summary>
    private readonly Dictionary<Guid, (bool IsAsset, string SysId)> _formerSysIds = [];
    /// <summary>
    /// Ids treated as absent by GetEntryIdsOfType, TryGetHasChildren and LinksTo. Adding, admitting
    /// or removing an item takes its id out of this set.
    /// </summary>
    private readonly HashSet<Guid> _tombstones = [];
    /// <summary>
    /// Mirrors each node's `Publication`. Every setter writes both, so the state survives for
    /// lookups even where the node is missing.
    /// </summary>
    private readonly Dictionary<Guid, PublicationState> _publicationStates = [];
    /// <summary>
    /// Lower-cased paths that ResolvePath missed. Any mutation that can create or move a path
    /// clears the whole set, so a cached miss never hides a newly added item.
    /// </summary>
    private readonly HashSet<string> _negativePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When set, every item reads as off-clock in GraphRead and IsLinkDatumOffClock, not only the
    /// items in `_offClockItems`.
    /// </summary>
    private bool _graphOffClock;
    /// <summary>
    /// Volatile, so FollowFailed can be read without taking `_mutation`.
    /// </summary>
    private volatile bool _followFailed;
    /// <summary>
    /// Earliest local request time waiting for this snapshot. MarkBehindSince only ever moves it
    /// earlier.
    /// </summary>
    private DateTimeOffset? _behindSinceUtc;

    // `_mutation` serializes every mutation of a published snapshot, and every public read
    // takes it before touching a mutable field's live collection. Monitor locks are reentrant,
    // so locked members called from inside another locked member (RenameNode, MoveNode,
    // GetFieldBinding, ...) are safe.
    private readonly object _mutation = new();
    /// <summary>
    /// BuildCore sets both lists through an object initializer after the constructor has run, so
    /// nothing inside the constructor can read them.
    /// </summary>
    public IReadOnlyList<ContentLocale> LocaleDefinitions { get; private set; } = [];
    public IReadOnlyList<CdaContentType> ContentTypes { get; private set; } = [];
    /// <summary>
    /// Items whose link data were flagged stale against the delivery clock after a write. GraphRead
    /// and IsLinkDatumOffClock consult this set.
    /// </summary>
    private readonly HashSet<Guid> _offClockItems = [];

    /// <summary>
    /// Stores the passed dictionaries and list directly and takes them over as its own live state.
    /// It then derives the reverse asset index, the per-template shapes, the declared-locale lookup
    /// and the value context from them. `_assetIdsBySysId` is filled before CreateValueContext,
    /// whose closures read it.
    /// </summary>
    private ContentfulSpaceSnapshot(
        Dictionary<Guid, Node> nodes,
        Dictionary<string, Guid> pathIndex,
        List<Guid> mediaItems,
        Dictionary<Guid, AssetMediaInfo> blobs,
        Dictionary<Guid, ContentfulFieldBinding> fieldBindings,
        Dictionary<Guid, string> entrySysIds,
        Dictionary<Guid, string> assetSysIds,
        Dictionary<Guid, CdaContentType> typesByTemplateId,
        Dictionary<string, CdaContentType> typesById,
        Dictionary<Guid, LedgerRecord> ledgerById,
        Dictionary<string, Guid> entryIdsBySysId,
        Dictionary<string, List<Guid>> entryIdsByType,
        string defaultLocale,
        IReadOnlyList<string> locales,
        ContentfulOptions options,
        ContentfulSnapshotOrigin? origin,
        ILogger logger)
    {
        _nodes = nodes;
        _pathIndex = pathIndex;
        _mediaItems = mediaItems;
        _blobs = blobs;
        _fieldBindings = fieldBindings;
        _entrySysIds = entrySysIds;
        _assetSysIds = assetSysIds;
        // Every published _assetSysIds mapping is mirrored here, so the reverse resolver is
        // O(1). Admissions and removals after publication keep the same pairing.
        _assetIdsBySysId = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (assetId, assetSysId) in assetSysIds) _assetIdsBySysId[assetSysId] = assetId;
        Origin = origin;
        _typesByTemplateId = typesByTemplateId;
        _typesById = typesById;
        _ledgerById = ledgerById;
        _entryIdsBySysId = entryIdsBySysId;
        _entryIdsByType = entryIdsByType;
        DefaultLocale = defaultLocale;
        Locales = locales;
        _options = options;
        _logger = logger;
        _shapes = BuildShapes(typesByTemplateId, options);
        _declaredLocales = new(StringComparer.OrdinalIgnoreCase);
        foreach (var locale in locales) _declaredLocales.TryAdd(locale, locale);
        _valueContext = CreateValueContext();
    }

    /// <summary>
    /// True only when Sanitize would leave the name unchanged. For example "Home" gives true, while
    /// "a/b" gives false because Sanitize turns it into "a-b".
    /// </summary>
    internal static bool IsExactProjectedName(string name) =>
        string.Equals(Sanitize(name), name, StringComparison.Ordinal);

    /// <summary>
    /// An unknown id is ignored. Only the stored SortOrder changes; the parent's Children order
    /// stays as it is.
    /// </summary>
    internal void SetSortOrder(Guid itemId, int sortOrder)
    {
        lock (_mutation)
        {
            if (_nodes.TryGetValue(itemId, out var node))
                node.SortOrder = sortOrder;
        }
    }

    /// <summary>
    /// Compares direct children's names case-insensitively. It returns false when the parent is
    /// unknown, and skips child ids that no longer have a node.
    /// </summary>
    internal bool HasChildNamed(Guid parentId, string name)
    {
        lock (_mutation)
        {
            return _nodes.TryGetValue(parentId, out var parent) && parent.Children.Any(childId =>
                _nodes.TryGetValue(childId, out var child) &&
                string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string DefaultLocale { get; }
    public IReadOnlyList<string> Locales { get; }

    /// Configured root content-tree name.
    public string RootName => Sanitize(_options.RootName);
    /// <summary>
    /// For RootName "Site" these read "/Site" for the content root, "Site Media" for the media root
    /// name and "/Site Media" for the media root path.
    /// </summary>
    public string ContentRoot => ContentRootPath(_options);
    public string MediaRootName => MediaRootNameOf(_options);
    public string MediaRoot => MediaRootPath(_options);

    /// <summary>
    /// An unknown item yields an empty list. A held item yields the snapshot-wide locale
    /// definitions.
    /// </summary>
    public IReadOnlyList<ContentLocale> ReadItemLocales(Guid itemId)
    {
        lock (_mutation)
        {
            return _nodes.TryGetValue(itemId, out var located) ? LocalesOf(located) : [];
        }
    }

    private IReadOnlyList<ContentLocale> LocalesOf(Node node) => LocaleDefinitions;

    /// <summary>
    /// The content root, the Blocks root and the per-type Blocks folders carry neither sys id, so
    /// they count as structural.
    /// </summary>
    internal static bool IsStructural(Node node) => node.EntrySysId is null && node.AssetSysId is null;

    public int NodeCount
    {
        get { lock (_mutation) return _nodes.Count; }
    }

    /// <summary>
    /// Counts entry nodes by scanning every node under the lock, so each read costs O(n).
    /// </summary>
    public int HeldEntryCount
    {
        get { lock (_mutation) return _nodes.Values.Count(node => node.EntrySysId is not null); }
    }

    /// <summary>
    /// Only entry nodes take the flag. Folders, roots and assets are left unchanged, and unknown
    /// ids are ignored.
    /// </summary>
    internal void MarkParentUnavailable(Guid id)
    {
        lock (_mutation)
        {
            if (_nodes.TryGetValue(id, out var node) && node.EntrySysId is not null)
                node.ParentUnavailable = true;
        }
    }

    /// <summary>
    /// Returns a clone, so a caller's changes to Name, Children or other settable members never
    /// reach the live tree.
    /// </summary>
    public Node? GetNode(Guid id)
    {
        lock (_mutation)
        {
            return _nodes.TryGetValue(id, out var node) ? CloneNode(node) : null;
        }
    }

    public IReadOnlyList<Guid> GetMediaItemIds()
    {
        lock (_mutation)
        {
            return _mediaItems.ToArray();
        }
    }

    /// <summary>
    /// Trims trailing slashes and lower-cases before lookup, so "/Site/About/" and "/site/about"
    /// resolve alike. A miss is cached in `_negativePaths` until the next mutation that clears it.
    /// A path made only of slashes becomes the empty key.
    /// </summary>
    public Guid? ResolvePath(string path)
    {
        lock (_mutation)
        {
            var key = path.TrimEnd('/').ToLowerInvariant();
            if (_negativePaths.Contains(key))
                return null;

            if (_pathIndex.TryGetValue(key, out var id))
                return id;

            _negativePaths.Add(key);
            return null;
        }
    }

    /// The blob a published node references, when this snapshot carries its bytes.
    public AssetMediaInfo? GetBlob(Guid blobId)
    {
        lock (_mutation)
        {
            return _blobs.GetValueOrDefault(blobId);
        }
    }

    /// The content type and field a delivery blob originated from, so the provider can fetch
    /// its bytes on demand through the constrained image transform.
    public ContentfulFieldBinding? GetFieldBinding(Guid fieldItemId)
    {
        lock (_mutation)
        {
            return _fieldBindings.GetValueOrDefault(fieldItemId);
        }
    }

    public CdaContentType? GetContentTypeForTemplate(Guid templateItemId)
    {
        lock (_mutation)
        {
            return _typesByTemplateId.GetValueOrDefault(templateItemId);
        }
    }

    public CdaContentType? GetContentType(string contentTypeId)
    {
        // Returns null for a null or empty id before the lock is taken, since the id dictionary
        // cannot look up a null key.
        if (string.IsNullOrEmpty(contentTypeId)) return null;
        lock (_mutation)
        {
            return _typesById.GetValueOrDefault(contentTypeId);
        }
    }

    /// Content types this node accepts as children. Blocks is a closed root subtree, so it is
    /// never a general parent.
    public IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId)
    {
        Func<CdaContentType, bool> creatable;
        if (parentId == ContentfulIds.Root)
        {
            creatable = type => ContentfulPlacement.PlaceableAtRoot(type, _options);
        }
        else
        {
            var parent = GetNode(parentId);
            if (parent?.EntrySysId is null) return [];
            var parentType = GetContentTypeForTemplate(parent.TemplateId);
            if (parentType is null || !ContentfulPlacement.HoldsPages(parentType, _options))
                return [];
            creatable = type => ContentfulPlacement.PlaceableUnderPage(type, _options);
        }
        return ContentTypes
            .Where(creatable)
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string ParentLinkField => _options.ParentField;

    public string OwnerLinkField => _options.OwnerField;

    /// <summary>Whether a live content type forms the navigable page hierarchy.</summary>
    public bool IsPageType(CdaContentType contentType) => IsPageType(contentType, _options);

    /// Folder node -> content type id, for surfacing children of a collection folder.
    public string? GetFolderType(Guid folderId)
    {
        lock (_mutation)
        {
            return _nodes.TryGetValue(folderId, out var node) ? node.CollectionOf : null;
        }
    }

    /// <summary>
    /// Returns a filtered copy without tombstoned ids. Because the lists come from the observed
    /// ledger, they can include entries this snapshot holds no node for.
    /// </summary>
    public IReadOnlyList<Guid> GetEntryIdsOfType(string contentTypeId)
    {
        lock (_mutation)
        {
            return _entryIdsByType.TryGetValue(contentTypeId, out var ids)
                ? ids.Where(id => !_tombstones.Contains(id)).ToArray()
                : [];
        }
    }

    /// <summary>Whether an item has children, if this group owns its hierarchy.</summary>
    public bool? TryGetHasChildren(Guid itemId)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var located))
                return _ledgerById.ContainsKey(itemId) ? false : null;
            if (located.CollectionOf is { } typeId)
                return _entryIdsByType.TryGetValue(typeId, out var ids) && ids.Any(id => !_tombstones.Contains(id));
            return located.Children.Count > 0;
        }
    }

    // Returns a detached copy: `Children` is copied, while `Values`, `PendingAsset`, `Asset` and
    // `Publication` are shared by reference and replaced, never mutated in place.
    private static Node CloneNode(Node node)
    {
        var clone = new Node
        {
            Id = node.Id,
            Name = node.Name,
            TemplateId = node.TemplateId,
            CollectionOf = node.CollectionOf,
            ParentId = node.ParentId,
            Path = node.Path,
            SortOrder = node.SortOrder,
            Asset = node.Asset,
            FileAcknowledged = node.FileAcknowledged,
            PendingAsset = node.PendingAsset,
            EntrySysId = node.EntrySysId,
            AssetSysId = node.AssetSysId,
            UploadState = node.UploadState?.Clone(),
            CreatedUtc = node.CreatedUtc,
            UpdatedUtc = node.UpdatedUtc,
            Publication = node.Publication,
            ParentUnavailable = node.ParentUnavailable,
            Unplaced = node.Unplaced,
        };
        clone.Children.AddRange(node.Children);
        // SetValues also resets `Derived`, so the clone starts with no cached search texts, link
        // targets or file name.
        clone.SetValues(node.Values, node.ValuesProvenance);
        return clone;
    }

    internal IReadOnlyList<Node> ProjectNodes()
    {
        lock (_mutation)
        {
            // Cloned under `_mutation`, so the returned list is independent of later mutations.
            return [.. _nodes.Values.Select(CloneNode)];
        }
    }

    /// <summary>
    /// Projects only entry nodes. SearchTextsLocked caches on the live node's `Derived`, so
    /// repeated projections reuse the texts until the values change.
    /// </summary>
    public IReadOnlyList<EntryProjection> ProjectEntryNodes()
    {
        lock (_mutation)
        {
            var result = new List<EntryProjection>();
            foreach (var node in _nodes.Values)
            {
                if (node.EntrySysId is null) continue;
                result.Add(new(node.Id, node.Name, node.Path, node.TemplateId,
                    node.UpdatedUtc, SearchTextsLocked(node), node.EntrySysId));
            }
            return result;
        }
    }

    /// <summary>
    /// True for a direct Link field or an Array whose items link to Entry or Asset. For example, an
    /// Array with Items.LinkType "Asset" gives true, while an Array of Symbols gives false.
    /// </summary>
    private static bool IsEntryOrAssetReference(CdaContentTypeField field) =>
        IsReferenceLinkType(field.LinkType) || IsReferenceLinkType(field.Items?.LinkType);

    private static bool IsReferenceLinkType(string? linkType) =>
        string.Equals(linkType, "Entry", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(linkType, "Asset", StringComparison.OrdinalIgnoreCase);

    /// Every owner that would be coincident if `targetId` were removed, transitively.
    private static IReadOnlyList<Guid> ExpandReferrers(
        Guid targetId,
        IReadOnlyDictionary<Guid, HashSet<Guid>> directReferrers)
    {
        if (!directReferrers.TryGetValue(targetId, out var direct)) return [];
        var expanded = new HashSet<Guid>();
        var pending = new Queue<Guid>(direct);
        while (pending.Count > 0)
        {
            var owner = pending.Dequeue();
            if (!expanded.Add(owner)) continue;
            if (directReferrers.TryGetValue(owner, out var further))
                foreach (var referrer in further) pending.Enqueue(referrer);
        }
        expanded.Remove(targetId);
        return expanded.ToArray();
    }

    /// <summary>
    /// Appends entry descendants depth-first in pre-order. A non-entry child is skipped together
    /// with its whole subtree. The caller must hold `_mutation`.
    /// </summary>
    private void CollectEntrySubtree(Node node, List<Guid> subtree)
    {
        foreach (var childId in node.Children)
        {
            if (!_nodes.TryGetValue(childId, out var child) || child.EntrySysId is null) continue;
            subtree.Add(childId);
            CollectEntrySubtree(child, subtree);
        }
    }

    public void StampLocalEdit(Guid id)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(id, out var node))
                return;
            // Only the node's UpdatedUtc moves to now. Publication state is changed separately by
            // MarkPublicationModified.
            node.UpdatedUtc = DateTimeOffset.UtcNow;
        }
    }

    public PublicationState? GetPublicationState(Guid id)
    {
        lock (_mutation)
        {
            return _publicationStates.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Re-baselines only the local-edit indicator, never the version or publish time beside
    /// it. `KnownVersion` and `PublishedAtUtc` must keep describing the same Contentful
    /// version a published Item reads, so never fabricate a version here from a local edit.
    /// </summary>
    public void MarkPublicationModified(Guid id)
    {
        lock (_mutation)
        {
            var current = _publicationStates.GetValueOrDefault(id);
            if (current is null) return;
            var modified = current with { LocallyModified = true };
            _publicationStates[id] = modified;
            if (_nodes.TryGetValue(id, out var node)) node.Publication = modified;
        }
    }

    /// <summary>
    /// A fresh draft has no published version or time, only the known version the caller passes. It
    /// is not archived and not flagged as locally modified.
    /// </summary>
    public void MarkCreatedDraft(Guid id, int version)
    {
        lock (_mutation)
        {
            var state = new PublicationState(null, null, version, Archived: false);
            _publicationStates[id] = state;
            if (_nodes.TryGetValue(id, out var node)) node.Publication = state;
        }
    }

    /// <summary>
    /// Records the publication a management answer reported for the item: the published version
    /// and time, the version now known and whether it is archived; an answer that could not tell
    /// its publication is recorded as unknown. Called under the mutation lock.
    /// </summary>
    internal void SetPublicationState(Guid id, CmaSysState sys)
    {
        // Converts the publish time to UTC and counts the item as archived whenever an archived
        // version is present. The method takes no lock itself.
        var state = new PublicationState(sys.PublishedVersion, sys.PublishedAt?.ToUniversalTime(), sys.Version,
            Archived: sys.ArchivedVersion is not null)
        {
            Unknown = sys.PublicationUnknown,
        };
        _publicationStates[id] = state;
        if (_nodes.TryGetValue(id, out var node)) node.Publication = state;
    }

    /// <summary>
    /// The parent must exist, since the `_nodes` indexer throws KeyNotFoundException otherwise. The
    /// name is sanitized and the path is parent path + "/" + leaf. The template must map to a
    /// Contentful type, or InvalidOperationException is thrown. An existing holder of the same path
    /// loses its path-index key.
    /// </summary>
    public Node AddEntryNode(
        Guid itemId,
        string name,
        Guid templateItemId,
        Guid parentId,
        string entrySysId,
        DateTimeOffset? updatedAt = null)
    {
        lock (_mutation)
        {
            var parent = _nodes[parentId];
            var leaf = Sanitize(name);
            var node = new Node
            {
                Id = itemId,
                Name = leaf,
                TemplateId = templateItemId,
                ParentId = parentId,
                Path = parent.Path + "/" + leaf,
                EntrySysId = entrySysId,
                UpdatedUtc = updatedAt?.ToUniversalTime(),
            };
            _nodes[itemId] = node;
            parent.Children.Add(itemId);
            _acknowledgedCreations.Add(itemId);
            _pathIndex[node.Path.ToLowerInvariant()] = itemId;
            // The new path may have been cached as a miss, so every cached miss is dropped.
            _negativePaths.Clear();
            _entrySysIds[itemId] = entrySysId;
            var contentTypeId = _typesByTemplateId.GetValueOrDefault(templateItemId)?.Sys.Id
                ?? throw new InvalidOperationException($"Template {templateItemId} has no Contentful type.");
            _ledgerById[itemId] = new(entrySysId, contentTypeId, IsAsset: false, updatedAt?.ToUniversalTime());
            _entryIdsBySysId[entrySysId] = itemId;
            if (!_entryIdsByType.TryGetValue(contentTypeId, out var byType))
                _entryIdsByType[contentTypeId] = byType = [];
            // The Contains check keeps the per-type list free of duplicates when an id already
            // known from the ledger is added again.
            if (!byType.Contains(itemId)) byType.Add(itemId);
            _tombstones.Remove(itemId);
            // A new entry can become the resolved target of rows that already exist, because
            // ResolveKnown now finds it. The cached link index and every node's cached targets
            // must therefore be rebuilt.
            InvalidateLinksLocked();
            return CloneNode(node);
        }
    }

    /// CMA write side, queried before removing an entry: the assets the item's own values
    /// reference.
    public IReadOnlyList<Guid> GetReferencedAssetIds(Guid itemId)
    {
        lock (_mutation)
        {
            return _nodes.TryGetValue(itemId, out var node)
                ? [.. ReferencedAssetsLocked(node).Distinct()]
                : [];
        }
    }

    public ExternalContentDescriptor DescribeNode(Guid itemId)
    {
        lock (_mutation)
        {
            // An unknown id throws KeyNotFoundException here.
            var node = _nodes[itemId];
            return new(node.Name, node.Path, node.TemplateId, node.ParentId);
        }
    }

    /// CMA-rollback side: reinserts a node value previously detached, restoring every index
    /// `AddEntryNode`/`AddPendingAssetNode` maintain.
    public void RestoreNode(Node detached)
    {
        lock (_mutation)
        {
            var clone = CloneNode(detached);
            var id = clone.Id;
            _nodes[id] = clone;
            _publicationStates[id] = clone.Publication;
            if (_nodes.TryGetValue(clone.ParentId, out var parent) && !parent.Children.Contains(id))
                parent.Children.Add(id);
            _pathIndex[clone.Path.ToLowerInvariant()] = id;
            _negativePaths.Clear();
            if (clone.EntrySysId is { } entrySysId)
            {
                _entrySysIds[id] = entrySysId;
                _entryIdsBySysId[entrySysId] = id;
                // When the template no longer maps to a type, the ledger record carries no type id
                // and the entry joins no per-type list.
                var restoredType = _typesByTemplateId.GetValueOrDefault(clone.TemplateId)?.Sys.Id;
                _ledgerById[id] = new(entrySysId, restoredType, IsAsset: false, clone.UpdatedUtc);
                if (restoredType is not null)
                {
                    if (!_entryIdsByType.TryGetValue(restoredType, out var restoredByType))
                        _entryIdsByType[restoredType] = restoredByType = [];
                    if (!restoredByType.Contains(id)) restoredByType.Add(id);
                }
            }
            if (clone.AssetSysId is { } assetSysId)
            {
                _assetSysIds[id] = assetSysId;
                _assetIdsBySysId[assetSysId] = id;
                _ledgerById[id] = new(assetSysId, null, IsAsset: true, clone.UpdatedUtc);
                if (clone.Asset is { } asset) _blobs[asset.BlobId] = asset;
                if (!_mediaItems.Contains(id)) _mediaItems.Add(id);
            }
            // Unlike AddEntryNode and AddPendingAssetNode, the tombstone set is left as it is
            // here.
            InvalidateLinksLocked();
        }
    }

    public string? ResolveEntrySysId(Guid itemId)
    {
        lock (_mutation)
        {
            return _entrySysIds.GetValueOrDefault(itemId);
        }
    }

    public (bool IsAsset, string SysId)? ResolveFormerSysId(Guid itemId)
    {
        lock (_mutation)
        {
            return _formerSysIds.TryGetValue(itemId, out var value) ? value : null;
        }
    }

    /// Acknowledged asset with no Contentful version yet: bytes are uploaded and processing
    /// continues. The public item appears only after a later reconcile reads the version.
    public Node AddPendingAssetNode(Guid itemId, string name, string assetSysId)
    {
        lock (_mutation)
        {
            var leaf = Sanitize(name);
            var node = new Node
            {
                Id = itemId,
                Name = leaf,
                TemplateId = Guid.Empty,
                ParentId = Guid.Empty,
                Path = MediaRoot + "/" + leaf,
                AssetSysId = assetSysId,
            };
            _nodes[itemId] = node;
            _mediaItems.Add(itemId);
            _pathIndex[node.Path.ToLowerInvariant()] = itemId;
            _negativePaths.Clear();
            _assetSysIds[itemId] = assetSysId;
            _assetIdsBySysId[assetSysId] = itemId;
            _ledgerById[itemId] = new(assetSysId, null, IsAsset: true, null);
            _tombstones.Remove(itemId);
            InvalidateLinksLocked();
            return CloneNode(node);
        }
    }

    /// <summary>
    /// An unknown id is ignored. Setting FileAcknowledged makes AssetFileUrl return the blob URL
    /// for the default locale, and makes AssetFileNameLocked stop reporting the retained file name.
    /// </summary>
    public void CompleteAssetNode(Guid itemId, AssetMediaInfo info)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node)) return;
            // In-place refresh within the same node: the shared blob table must not keep the
            // replaced revision's entry, or graph consumers resolve a dead BLOB.
            if (node.Asset is { } replaced && replaced.BlobId != info.BlobId)
                _blobs.Remove(replaced.BlobId);
            node.Asset = info;
            node.PendingAsset = null;
            node.FileAcknowledged = true;
            _blobs[info.BlobId] = info;
        }
    }

    /// Records the pending byte facts of an asset item under the mutation lock.
    public void SetPendingAsset(Guid itemId, PendingAssetFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        lock (_mutation)
        {
            if (_nodes.TryGetValue(itemId, out var node) && node.AssetSysId is not null)
            {
                node.PendingAsset = facts;
                node.UpdatedUtc = DateTimeOffset.UtcNow;
            }
        }
    }

    public void SetAssetUploadState(Guid itemId, MediaUploadSagaState state)
    {
        lock (_mutation)
        {
            // A clone is stored, so later changes to the caller's state object do not reach the
            // node.
            if (_nodes.TryGetValue(itemId, out var node))
                node.UploadState = state.Clone();
        }
    }

    public string? ResolveAssetSysId(Guid itemId)
    {
        lock (_mutation)
        {
            return _assetSysIds.GetValueOrDefault(itemId);
        }
    }

    /// <summary>
    /// An unknown id throws KeyNotFoundException. The name is not checked against siblings. The
    /// whole subtree's paths are recomputed from the parent path.
    /// </summary>
    public void RenameNode(Guid itemId, string newName)
    {
        lock (_mutation)
        {
            var node = _nodes[itemId];
            node.Name = Sanitize(newName);
            _negativePaths.Clear();
            RecomputePathsLocked(node, ParentPathLocked(node));
        }
    }

    /// <summary>
    /// A held parent supplies its own path, and an asset item falls back to MediaRoot. Any other
    /// node strips its last path segment: "/Site/Orphan" gives "/Site". A top-level "/Site" gives
    /// "" because the only slash is at index 0, so renaming the root yields "/NewName".
    /// </summary>
    private string ParentPathLocked(Node node)
    {
        if (_nodes.TryGetValue(node.ParentId, out var parent))
            return parent.Path;
        if (node.AssetSysId is not null)
            return MediaRoot;
        var index = node.Path.LastIndexOf('/');
        return index > 0 ? node.Path[..index] : string.Empty;
    }

    /// CMA mutation side: sibling of `RenameNode`. Detaches the node from its old parent,
    /// attaches it under the new one, and recomputes the subtree's paths.
    public void MoveNode(Guid itemId, Guid newParentId)
    {
        // Both ids must exist, or the indexer throws. The node leaves its old parent unless it is
        // already recorded under the new parent and listed among its children, so a move to the
        // same parent leaves Children untouched. Clearing Unplaced and ParentUnavailable means a
        // moved "~unplaced" entry gets a normal path.
        lock (_mutation)
        {
            var node = _nodes[itemId];
            var newParent = _nodes[newParentId];
            if (node.ParentId != newParentId || !newParent.Children.Contains(itemId))
                if (_nodes.TryGetValue(node.ParentId, out var oldParent))
                    oldParent.Children.Remove(itemId);
            if (!newParent.Children.Contains(itemId))
                newParent.Children.Add(itemId);
            node.ParentId = newParentId;
            node.ParentUnavailable = false;
            node.Unplaced = false;
            _negativePaths.Clear();
            RecomputePathsLocked(node, newParent.Path);
        }
    }

    /// <summary>
    /// Idempotent: an existing folder comes back as a clone. A new folder uses the sanitized type
    /// name without the sys-id suffix that BuildCore adds on name collisions. TryAdd leaves the
    /// path key with any item that already holds it. The Blocks root must exist.
    /// </summary>
    public Node EnsureBlocksFolder(CdaContentType contentType)
    {
        lock (_mutation)
        {
            var folderId = ContentfulIds.BlocksFolder(contentType.Sys.Id);
            if (_nodes.TryGetValue(folderId, out var existing))
                return CloneNode(existing);
            var blocksRoot = _nodes[ContentfulIds.BlocksRoot];
            var node = new Node
            {
                Id = folderId,
                Name = Sanitize(contentType.Name),
                TemplateId = Guid.Empty,
                CollectionOf = contentType.Sys.Id,
                ParentId = ContentfulIds.BlocksRoot,
                Path = blocksRoot.Path + "/" + Sanitize(contentType.Name),
            };
            _nodes[folderId] = node;
            blocksRoot.Children.Add(folderId);
            _pathIndex.TryAdd(node.Path.ToLowerInvariant(), folderId);
            _negativePaths.Clear();
            return CloneNode(node);
        }
    }

    /// <summary>
    /// Unknown ids are ignored. The former sys id is recorded before the maps lose it, and an item
    /// found in both maps records its entry sys id.
    /// </summary>
    public void RemoveNode(Guid itemId)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node))
                return;
            if (_nodes.TryGetValue(node.ParentId, out var parent))
                parent.Children.Remove(itemId);
            _pathIndex.Remove(node.Path.ToLowerInvariant());
            // Former sys ids are bounded: the map is dropped whole once it reaches its budget.
            if (_formerSysIds.Count >= MaxFormerSysIds)
                _formerSysIds.Clear();
            if (_entrySysIds.Remove(itemId, out var entrySysId))
            {
                _formerSysIds[itemId] = (false, entrySysId);
            }
            else if (_assetSysIds.TryGetValue(itemId, out var formerAsset))
            {
                _formerSysIds[itemId] = (true, formerAsset);
            }
            if (_assetSysIds.Remove(itemId, out var assetSysId))
            {
                // The reverse mapping is removed only if it still points at this item, so a sys id
                // that now maps to another item keeps its entry.
                if (_assetIdsBySysId.TryGetValue(assetSysId, out var mapped) && mapped == itemId)
                    _assetIdsBySysId.Remove(assetSysId);
            }
            _mediaItems.Remove(itemId);
            if (node.Asset is { } asset)
                _blobs.Remove(asset.BlobId);
            // Ledger mirrors the index removals above — a dangling record would let a removed
            // owner keep registering as a referrer on rows a later consumer walks.
            if (_ledgerById.Remove(itemId, out var ledger))
            {
                if (!ledger.IsAsset) _entryIdsBySysId.Remove(ledger.SysId);
                if (ledger.ContentTypeId is not null && _entryIdsByType.TryGetValue(ledger.ContentTypeId, out var ofType))
                    ofType.Remove(itemId);
            }
            _tombstones.Remove(itemId);
            _publicationStates.Remove(itemId);
            _acknowledgedCreations.Remove(itemId);
            _nodes.Remove(itemId);
            _negativePaths.Clear();
            // Rows from other owners that targeted this item now resolve to a derived id instead
            // of a held one, so all link caches are discarded.
            InvalidateLinksLocked();
        }
    }

    /// <summary>
    /// Recurses through Children; every child id must have a node, or the indexer throws. Each old
    /// key is removed before the new one is written. For example, renaming "About" to "Team" under
    /// "/Site" replaces "/site/about" with "/site/team", and child "/Site/About/X" becomes
    /// "/Site/Team/X".
    /// </summary>
    private void RecomputePathsLocked(Node node, string parentPath)
    {
        _pathIndex.Remove(node.Path.ToLowerInvariant());
        node.Path = parentPath + "/" + node.Name;
        _pathIndex[node.Path.ToLowerInvariant()] = node.Id;
        foreach (var childId in node.Children)
            RecomputePathsLocked(_nodes[childId], node.Path);
    }

    // Provenance for values hydrated from this snapshot's origin; null when the snapshot has
    // no origin.
    private ContentfulValueProvenance? HydrationProvenance()
    {
        // Each call stamps the current time, so two calls give different provenance times.
        return Origin is { } origin
            ? new ContentfulValueProvenance(
                origin.Source, ContentfulValueOrigin.Hydration, DateTimeOffset.UtcNow)
            : null;
    }

    /// <summary>
    /// Produces a snapshot with only the content root and the Blocks root, "en-US" as default
    /// locale, and no types, entries, assets or locale definitions.
    /// </summary>
    public static ContentfulSpaceSnapshot Empty(ContentfulOptions options)
    {
        return Build(new List<CdaContentType>(), new List<CdaEntry>(), new List<CdaAsset>(), new List<CdaLocale>(), options);
    }

    public static string ContentRootPath(ContentfulOptions options)
    {
        return "/" + Sanitize(options.RootName);
    }

    public static string MediaRootNameOf(ContentfulOptions options)
    {
        return Sanitize(options.RootName) + " Media";
    }

    public static string MediaRootPath(ContentfulOptions options)
    {
        return "/" + MediaRootNameOf(options);
    }

    /// <summary>
    /// Groups entries that name a content type into the observed ledger, keyed case-insensitively
    /// by type id. Type ids unknown to `contentTypes` still form a group, while entries with no
    /// type id are left out of the ledger.
    /// </summary>
    public static ContentfulSpaceSnapshot Build(
        List<CdaContentType> contentTypes,
        List<CdaEntry> entries,
        List<CdaAsset> assets,
        List<CdaLocale> locales,
        ContentfulOptions options,
        ILogger? logger = null,
        ContentfulSnapshotOrigin? origin = null,
        ContentfulValueSource? assetSource = null) =>
        BuildCore(contentTypes, entries, assets, locales,
            entries
                .Where(entry => entry.Sys.ContentType?.Sys.Id is not null)
                .GroupBy(entry => entry.Sys.ContentType!.Sys.Id!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    IReadOnlyList<CdaEntry> (group) => group.ToList(),
                    StringComparer.OrdinalIgnoreCase),
            options, logger, origin, assetSource);

    /// <summary>
    /// Runs in a fixed order. It creates the roots, then one Blocks folder per non-page type, then
    /// asset items, then ids for every ledger and typed entry. Next it places pages under their
    /// parents, places unplaced cycles, attaches raw values, and finally builds the path, reverse
    /// and ledger indexes the constructor receives.
    /// </summary>
    private static ContentfulSpaceSnapshot BuildCore(
        List<CdaContentType> contentTypes,
        List<CdaEntry> entries,
        List<CdaAsset> assets,
        List<CdaLocale> locales,
        IReadOnlyDictionary<string, IReadOnlyList<CdaEntry>> entryLedger,
        ContentfulOptions options,
        ILogger? logger,
        ContentfulSnapshotOrigin? origin,
        ContentfulValueSource? assetSource)
    {
        // With no locale flagged as default, "en-US" is used; with no locales at all, the locale
        // list is just that default.
        var defaultLocale = locales.FirstOrDefault(l => l.Default)?.Code ?? "en-US";

        var localeCodes = locales.Count > 0
            ? locales.Select(l => l.Code).ToList()
            : new List<string> { defaultLocale };

        var nodes = new Dictionary<Guid, Node>();

        var rootPath = ContentRootPath(options);
        var mediaRootPath = MediaRootPath(options);

        var contentRoot = AddNode(nodes, new Node
        {
            Id = ContentfulIds.Root,
            Name = Sanitize(options.RootName),
            TemplateId = Guid.Empty,
            ParentId = Guid.Empty,
            Path = rootPath,
        });

        var blocksRootFolder = AddNode(nodes, new Node
        {
            Id = ContentfulIds.BlocksRoot,
            Name = "Blocks",
            TemplateId = Guid.Empty,
            ParentId = contentRoot.Id,
            Path = rootPath + "/Blocks",
        });
        // The Blocks root is the content root's first child, so it comes before every placed root
        // page in Children order.
        contentRoot.Children.Add(blocksRootFolder.Id);

        // ToDictionary throws ArgumentException when two content types share an id, compared
        // case-insensitively.
        var typeById = contentTypes.ToDictionary(ct => ct.Sys.Id, StringComparer.OrdinalIgnoreCase);

        var fieldBindings = new Dictionary<Guid, ContentfulFieldBinding>();
        foreach (var contentType in contentTypes)
            foreach (var field in contentType.Fields.Where(f => !f.Omitted))
                fieldBindings[ContentfulIds.TemplateField(contentType.Sys.Id, field.Id)] =
                    new ContentfulFieldBinding(contentType.Sys.Id, field);

        var typesByTemplateId = contentTypes
            .ToDictionary(ct => ContentfulIds.Template(ct.Sys.Id));

        var blocksFolderByContentTypeId = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
        var blocksFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by name and then by id makes collision suffixes deterministic. With two types
        // named "Card" whose ids are "alpha1" and "promoBanner", "alpha1" keeps "Card" and
        // "promoBanner" becomes "Card-promoB".
        foreach (var contentType in contentTypes
            .Where(type => !IsPageType(type, options))
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Sys.Id, StringComparer.OrdinalIgnoreCase))
        {
            var folderName = Sanitize(contentType.Name);
            // The suffixed name is added to the set without a second check.
            if (!blocksFolderNames.Add(folderName))
            {
                folderName = folderName + "-" + contentType.Sys.Id[..Math.Min(6, contentType.Sys.Id.Length)];
                blocksFolderNames.Add(folderName);
            }
            var folder = AddNode(nodes, new Node
            {
                Id = ContentfulIds.BlocksFolder(contentType.Sys.Id),
                Name = folderName,
                TemplateId = Guid.Empty,
                CollectionOf = contentType.Sys.Id,
                ParentId = blocksRootFolder.Id,
                Path = blocksRootFolder.Path + "/" + folderName,
            });
            blocksRootFolder.Children.Add(folder.Id);
            blocksFolderByContentTypeId[contentType.Sys.Id] = folder;
        }

        // Every asset gets an id here, even those that later yield no node. These ids become
        // `_assetSysIds`, so fileless assets still have a sys-id mapping.
        var assetById = assets.ToDictionary(a => a.Sys.Id, a => ContentfulIds.Asset(a.Sys.Id), StringComparer.OrdinalIgnoreCase);

        var blobs = new Dictionary<Guid, AssetMediaInfo>();
        foreach (var asset in assets)
        {
            var node = AssetNodeOf(asset, defaultLocale, mediaRootPath, origin, assetSource);
            // An asset whose file field lacks an object or a non-empty url gets no node and no
            // blob, but keeps its sys-id mapping and ledger record.
            if (node is null) continue;
            AddNode(nodes, node);
            blobs[node.Asset!.BlobId] = node.Asset;
        }

        var mediaItems = nodes.Values
            .Where(node => node.AssetSysId is not null)
            .OrderBy(node => node.Name, StringComparer.OrdinalIgnoreCase)
            .Select(node => node.Id)
            .ToList();

        // Entry id -> item id, for every fetched entry regardless of type.
        var entryIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // Ledger ids are assigned first, so a parent link can resolve to an entry that got no
        // node. In Build that includes entries of an unknown type. Their children are grouped
        // under an id the traversal never dequeues, so they end up in the unplaced pass.
        foreach (var ledger in entryLedger.Values)
            foreach (var entry in ledger)
                entryIds[entry.Sys.Id] = ContentfulIds.Entry(entry.Sys.Id);

        var childrenOf = new Dictionary<Guid, List<(CdaEntry Entry, CdaContentType Type)>>();
        var parentUnavailable = new HashSet<string>(StringComparer.Ordinal);
        var entriesWithTypes = new List<(CdaEntry, CdaContentType)>();
        // An entry whose type is missing or unknown is logged and skipped, and gets no node.
        foreach (var entry in entries)
        {
            var typeId = entry.Sys.ContentType?.Sys.Id;
            if (typeId is null || !typeById.TryGetValue(typeId, out var ct))
            {
                logger?.LogWarning("Entry {Id} has unknown content type '{Type}' — skipped.", entry.Sys.Id, typeId);
                continue;
            }
            entryIds[entry.Sys.Id] = ContentfulIds.Entry(entry.Sys.Id);
            entriesWithTypes.Add((entry, ct));
        }
        foreach (var (entry, ct) in entriesWithTypes)
        {
            Guid containerId;
            // A page's parent link is read from the parent field in the default locale, or the
            // first locale. A link naming an unknown entry places the page at the content root and
            // flags it ParentUnavailable. Non-page entries go to their type's Blocks folder, which
            // exists for every non-page type.
            if (IsPageType(ct, options))
            {
                string? parentId = null;
                if (GetLocalized(entry.Fields, options.ParentField, defaultLocale) is { } p
                    && p.ValueKind == JsonValueKind.Object
                    && p.TryGetProperty("sys", out var sys)
                    && sys.TryGetProperty("id", out var id))
                    parentId = id.GetString();
                containerId = parentId is not null && entryIds.TryGetValue(parentId, out var resolvedParentId)
                    ? resolvedParentId
                    : contentRoot.Id;
                if (parentId is not null && containerId == contentRoot.Id)
                    parentUnavailable.Add(entry.Sys.Id);
            }
            else
            {
                containerId = blocksFolderByContentTypeId[ct.Sys.Id].Id;
            }
            if (!childrenOf.TryGetValue(containerId, out var siblings))
                childrenOf[containerId] = siblings = [];
            siblings.Add((entry, ct));
        }

        // Entry sys ids already placed, compared ordinally. The first placement wins, and later
        // appearances of the same id are skipped.
        var visited = new HashSet<string>();

        // Breadth-first from a queue of parent ids. Each parent's children are ordered by the
        // sort-order field, with missing values treated as double.MaxValue, and then by name in
        // the default locale's display order. With sort values 2, none and 1 the order is 1, 2,
        // none, giving SortOrder 0, 100 and 200.
        void Traverse(Queue<Guid> pending)
        {
            while (pending.Count > 0)
            {
                var parentId = pending.Dequeue();
                if (!childrenOf.TryGetValue(parentId, out var children) || !nodes.TryGetValue(parentId, out var parent))
                    continue;
                var index = 0;
                foreach (var (entry, ct) in children
                    .OrderBy(pair => GetSortOrder(pair.Entry, options, defaultLocale) ?? double.MaxValue)
                    .ThenBy(pair => GetName(pair.Entry, pair.Type, options, defaultLocale),
                        Ixrovik.Content.Contracts.ContentDisplayNameOrder.For(defaultLocale))
                    .ToList())
                {
                    // A skipped duplicate does not advance `index`, so the spacing of 100 stays
                    // contiguous.
                    if (!visited.Add(entry.Sys.Id)) continue;
                    var name = GetName(entry, ct, options, defaultLocale);
                    var node = AddNode(nodes, new Node
                    {
                        Id = entryIds[entry.Sys.Id],
                        Name = name,
                        TemplateId = ContentfulIds.Template(ct.Sys.Id),
                        ParentId = parentId,
                        Path = parent.Path + "/" + name,
                        EntrySysId = entry.Sys.Id,
                    });
                    node.SortOrder = index * 100;
                    node.ParentUnavailable = parentUnavailable.Contains(entry.Sys.Id);
                    index++;
                    StampStatistics(node, entry.Sys);
                    parent.Children.Add(node.Id);
                    pending.Enqueue(node.Id);
                }
            }
        }

        // Seeded with every node built so far: the roots, Blocks folders and asset items. Asset
        // items have no children group, so they are dequeued and skipped.
        Traverse(new(nodes.Keys.ToList()));

        // Entries no root reaches (parent links that loop, A->B->A or A->A) are anchored under
        // the content root with an off-tree "~unplaced" path, in sys id order, so they stay
        // addressable by id without appearing in the root's listing.
        var unplacedCount = 0;
        foreach (var (entry, ct) in entriesWithTypes.OrderBy(pair => pair.Item1.Sys.Id, StringComparer.Ordinal))
        {
            if (!visited.Add(entry.Sys.Id)) continue;
            var name = GetName(entry, ct, options, defaultLocale);
            var node = AddNode(nodes, new Node
            {
                Id = entryIds[entry.Sys.Id],
                Name = name,
                TemplateId = ContentfulIds.Template(ct.Sys.Id),
                ParentId = contentRoot.Id,
                Path = contentRoot.Path + "/" + name + "-" + entry.Sys.Id[..Math.Min(6, entry.Sys.Id.Length)] + "~unplaced",
                EntrySysId = entry.Sys.Id,
            });
            node.Unplaced = true;
            StampStatistics(node, entry.Sys);
            unplacedCount++;
            // Traversal then proceeds from the unplaced node, so the rest of its cycle lands
            // beneath it with normal paths. If A and B name each other as parent and A's sys id
            // sorts first, A becomes "/Site/A-<first six chars>~unplaced" and B its child.
            Traverse(new(new[] { node.Id }));
        }
        if (unplacedCount > 0 && logger != null)
            logger.LogWarning(
                "{Count} entries are reached by no root (parent-link cycles); each is addressable by id and in no listing.",
                unplacedCount);

        // Resolved after the build: entries and assets reference each other in either order.
        // A link to something this snapshot doesn't hold resolves to null.
        var linkOrigin = origin == null ? null : new ContentfulValueProvenance(
            origin.Source, ContentfulValueOrigin.Snapshot, origin.AsOfUtc);
        foreach (var (entry, _) in entriesWithTypes)
        {
            // After both passes every typed entry has been visited, so this check only guards the
            // lookup.
            if (!visited.Contains(entry.Sys.Id)) continue;
            if (!nodes.TryGetValue(entryIds[entry.Sys.Id], out var owner)) continue;
            owner.SetValues(ContentfulRawFields.From(entry.Fields), linkOrigin);
        }

        // Duplicate sanitized paths keep the first item path-addressable; later ones are logged.
        var pathIndex = new Dictionary<string, Guid>();
        // "First" means first in the dictionary's enumeration of `nodes`. A later duplicate keeps
        // its node and id-based addressing but gets no path key.
        foreach (var node in nodes.Values)
            if (!pathIndex.TryAdd(node.Path.ToLowerInvariant(), node.Id) && logger is not null)
                logger.LogWarning("Duplicate item path '{Path}' — only the first item is path-addressable.", node.Path);

        // Reverse indexes for the graph writeback correlation paths — both hot-loop lookups that
        // would otherwise be a linear scan over `entries`/`nodes` per correlated row.
        var entrySysIds = entryIds.ToDictionary(pair => pair.Value, pair => pair.Key);
        var assetSysIds = assetById.ToDictionary(pair => pair.Value, pair => pair.Key);
        var ledgerById = new Dictionary<Guid, LedgerRecord>();
        var entryIdsBySysId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var entryIdsByType = new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        // The full observed ledger: every entry seen, not only those this snapshot retains.
        foreach (var (typeId, typeEntries) in entryLedger)
        {
            var ids = new List<Guid>();
            // Within one type group a repeated sys id keeps its first entry.
            foreach (var entry in typeEntries
                         .GroupBy(value => value.Sys.Id, StringComparer.OrdinalIgnoreCase)
                         .Select(group => group.First()))
            {
                var sysId = entry.Sys.Id;
                var id = ContentfulIds.Entry(sysId);
                ids.Add(id);
                ledgerById[id] = new(sysId, typeId, IsAsset: false, entry.Sys.UpdatedAt?.ToUniversalTime());
                entryIdsBySysId[sysId] = id;
            }
            entryIdsByType[typeId] = ids;
        }
        // The second pass overwrites ledger records with the fetched entries and adds every typed
        // entry to its type list, even if the type itself is unknown.
        foreach (var entry in entries)
        {
            var typeId = entry.Sys.ContentType?.Sys.Id;
            if (typeId is null) continue;
            var id = ContentfulIds.Entry(entry.Sys.Id);
            ledgerById[id] = new(entry.Sys.Id, typeId, IsAsset: false, entry.Sys.UpdatedAt?.ToUniversalTime());
            entryIdsBySysId[entry.Sys.Id] = id;
            if (!entryIdsByType.TryGetValue(typeId, out var byType))
                entryIdsByType[typeId] = byType = [];
            if (!byType.Contains(id)) byType.Add(id);
        }
        // Every asset gets an asset ledger record, including those that produced no node.
        foreach (var asset in assets)
        {
            var id = ContentfulIds.Asset(asset.Sys.Id);
            ledgerById[id] = new(asset.Sys.Id, null, IsAsset: true, asset.Sys.UpdatedAt?.ToUniversalTime());
        }

        return new ContentfulSpaceSnapshot(nodes, pathIndex, mediaItems, blobs, fieldBindings, entrySysIds,
            assetSysIds, typesByTemplateId, typeById, ledgerById, entryIdsBySysId, entryIdsByType,
            defaultLocale, localeCodes, options, origin, logger!)
        { ContentTypes = contentTypes, LocaleDefinitions = LocaleDefinitionsOf(locales, defaultLocale) };
    }

    /// <summary>
    /// A blank display name falls back to the locale code. IsDefault compares codes
    /// case-insensitively with the chosen default.
    /// </summary>
    private static IReadOnlyList<ContentLocale> LocaleDefinitionsOf(
        IReadOnlyList<CdaLocale> locales,
        string defaultLocale) =>
        locales
            .Select(locale => new ContentLocale(
                locale.Code,
                string.IsNullOrWhiteSpace(locale.Name) ? locale.Code : locale.Name,
                string.Equals(locale.Code, defaultLocale, StringComparison.OrdinalIgnoreCase),
                locale.FallbackCode))
            .ToList().AsReadOnly();

    /// The exact locale delivery equals the active definitions only when this snapshot's default
    /// also matches. A changed fallback or display name is a new immutable generation.
    internal bool DeclaresLocales(IReadOnlyList<CdaLocale> locales)
    {
        ArgumentNullException.ThrowIfNull(locales);
        var defaultCode = locales.FirstOrDefault(locale => locale.Default)?.Code ?? "en-US";
        var definitions = LocaleDefinitionsOf(locales, defaultCode);
        return string.Equals(defaultCode, DefaultLocale, StringComparison.Ordinal) &&
            definitions.Count == LocaleDefinitions.Count &&
            DefinitionFacts(definitions).SequenceEqual(DefinitionFacts(LocaleDefinitions));
    }

    /// <summary>
    /// Sorting by code ordinally makes the comparison independent of the order the locales arrive
    /// in.
    /// </summary>
    internal static IEnumerable<(string Code, string Name, bool IsDefault, string? FallbackCode)> DefinitionFacts(
        IEnumerable<ContentLocale> definitions) =>
        definitions.Select(locale =>
                (Code: locale.Code, Name: locale.DisplayName, IsDefault: locale.IsDefault,
                    FallbackCode: locale.FallbackCode))
            .OrderBy(facts => facts.Code, StringComparer.Ordinal);

    /// <summary>
    /// Overwrites any node with the same id and returns the node so callers can keep using it.
    /// </summary>
    private static Node AddNode(Dictionary<Guid, Node> nodes, Node node)
    {
        nodes[node.Id] = node;
        return node;
    }

    /// Projects one delivery asset into its media-root item plus byte facts, or `null` when
    /// the fields can't describe a file at all.
    private static Node? AssetNodeOf(
        CdaAsset asset,
        string defaultLocale,
        string mediaRootPath,
        ContentfulSnapshotOrigin? origin,
        ContentfulValueSource? assetSource)
    {
        var file = GetLocalized(asset.Fields, AssetFileField, defaultLocale);
        if (file is not { ValueKind: JsonValueKind.Object }) return null;
        var url = file is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty("url", out var u) ? u.GetString() : null;
        if (string.IsNullOrEmpty(url)) return null;
        if (url.StartsWith("//")) url = "https:" + url;

        var fileName = file is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("fileName", out var f) ? f.GetString() : null;
        var contentType = file is { ValueKind: JsonValueKind.Object } c && c.TryGetProperty("contentType", out var t) ? t.GetString() : null;
        long? size = null;
        int? width = null;
        int? height = null;
        if (file is { ValueKind: JsonValueKind.Object } dw && dw.TryGetProperty("details", out var details))
        {
            if (details.TryGetProperty("size", out var sizeValue) && sizeValue.TryGetInt64(out var sz)) size = sz;
            if (details.TryGetProperty("image", out var image))
            {
                if (image.TryGetProperty("width", out var w) && w.TryGetInt32(out var wi)) width = wi;
                if (image.TryGetProperty("height", out var h) && h.TryGetInt32(out var hi)) height = hi;
            }
        }

        var title = GetLocalized(asset.Fields, "title", defaultLocale) is { } titleElement
            ? titleElement.GetString()
            : null;
        var extension = Path.GetExtension(fileName ?? "").TrimStart('.');
        var baseName = Sanitize(!string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(fileName ?? asset.Sys.Id));

        // The blob id is computed from both the asset's sys id and its url.
        var info = new AssetMediaInfo(
            ContentfulIds.AssetBlob(asset.Sys.Id, url),
            url,
            contentType,
            extension,
            size,
            width,
            height);

        var node = new Node
        {
            Id = ContentfulIds.Asset(asset.Sys.Id),
            Name = baseName,
            TemplateId = Guid.Empty,
            ParentId = Guid.Empty,
            Path = mediaRootPath + "/" + baseName,
            Asset = info,
            AssetSysId = asset.Sys.Id,
        };
        // All of the asset's fields are retained raw. The provenance source is `assetSource` when
        // given, else the origin's source, timed at the origin's as-of time.
        var raw = ContentfulRawFields.From(asset.Fields);
        node.SetValues(raw, origin == null ? null : new ContentfulValueProvenance(
            assetSource ?? origin.Source, ContentfulValueOrigin.Snapshot, origin.AsOfUtc));
        StampStatistics(node, asset.Sys);
        return node;
    }

    /// Admits one delivery asset this snapshot doesn't hold yet, through the same projection
    /// the build uses.
    public void AdmitAsset(CdaAsset asset, ContentfulSnapshotOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(asset);
        lock (_mutation)
        {
            var id = ContentfulIds.Asset(asset.Sys.Id);
            if (_nodes.ContainsKey(id)) return;
            var node = AssetNodeOf(asset, DefaultLocale, MediaRoot, origin, null);
            if (node is null) return;
            _nodes[id] = node;
            _mediaItems.Add(id);
            _pathIndex[node.Path.ToLowerInvariant()] = id;
            _negativePaths.Clear();
            _assetSysIds[id] = asset.Sys.Id;
            _assetIdsBySysId[asset.Sys.Id] = id;
            _ledgerById[id] = new(asset.Sys.Id, null, IsAsset: true, node.UpdatedUtc);
            _blobs[node.Asset!.BlobId] = node.Asset;
            _tombstones.Remove(id);
            InvalidateLinksLocked();
        }
    }

    /// <summary>
    /// CreatedUtc is always overwritten, even with null, while UpdatedUtc changes only when the sys
    /// carries an update time.
    /// </summary>
    private static void StampStatistics(Node node, CdaSys sys)
    {
        node.CreatedUtc = sys.CreatedAt?.ToUniversalTime();
        if (sys.UpdatedAt is { } updatedAt)
            node.UpdatedUtc = updatedAt.ToUniversalTime();
    }

    /// <summary>
    /// A type is a page when it has a non-omitted slug field, or when its id is listed in
    /// HomeTypes, compared case-insensitively.
    /// </summary>
    internal static bool IsPageType(CdaContentType contentType, ContentfulOptions options)
    {
        return IsInsertablePageType(contentType, options) ||
            options.HomeTypes.Contains(contentType.Sys.Id, StringComparer.OrdinalIgnoreCase);
    }

    internal static bool IsInsertablePageType(CdaContentType contentType, ContentfulOptions options)
    {
        // The field id is compared to the slug field ordinally and case-sensitively.
        return contentType.Fields.Any(field => field.Id == options.SlugField && !field.Omitted);
    }

    private static string GetName(CdaEntry entry, CdaContentType ct, ContentfulOptions options, string defaultLocale)
    {
        return NameOf(entry, ct, options.NameFields, options.SlugField, defaultLocale);
    }

    /// The name for any view of an entry, schema-driven with the slug as the final fallback (so
    /// the editor's fetched value agrees with the browse tree it matches against).
    private static string NameOf(CdaEntry entry, CdaContentType ct,
        IEnumerable<string> nameFields, string slugField, string defaultLocale)
    {
        foreach (var candidate in ContentfulNameRole.ReadFrom(ct, nameFields).Append(slugField))
        {
            if (candidate is null) continue;
            if (GetLocalized(entry.Fields, candidate, defaultLocale) is
                    { ValueKind: JsonValueKind.String } element
                && element.GetString() is { Length: > 0 } value)
                return Sanitize(value);
        }

        return Sanitize(entry.Sys.Id);
    }

    private static double? GetSortOrder(CdaEntry entry, ContentfulOptions options, string defaultLocale)
    {
        // Only a JSON number counts. A string such as "3" gives null, which sorts the entry last.
        if (GetLocalized(entry.Fields, options.SortOrderField, defaultLocale) is not { ValueKind: JsonValueKind.Number } element)
            return null;
        return element.GetDouble();
    }

    /// Default-locale-or-first resolution for a CDA `fields` map.
    private static JsonElement? GetLocalized(
        Dictionary<string, Dictionary<string, JsonElement>> fields,
        string fieldId,
        string defaultLocale)
    {
        if (!fields.TryGetValue(fieldId, out var locales)) return null;
        if (locales.TryGetValue(defaultLocale, out var value)) return value;
        return locales.Values.Cast<JsonElement?>().FirstOrDefault();
    }

    /// <summary>
    /// Replaces the listed characters and dots with '-', then trims whitespace and then dashes. For
    /// example, "  ../a:b  " gives "a-b", while "..." gives "---", which trims to empty and so
    /// becomes "unnamed".
    /// </summary>
    internal static string Sanitize(string name)
    {
        char[] invalid = ['\\', '/', ':', '?', '"', '<', '>', '|', '[', ']'];
        var cleaned = new string(name.Select(c => invalid.Contains(c) || c == '.' ? '-' : c).ToArray())
            .Trim()
            .Trim('-');
        return string.IsNullOrWhiteSpace(cleaned) ? "unnamed" : cleaned;
    }


    /// <summary>
    /// Turns one CMA read into the same-entry post-write projection expected by Content Management.
    /// The whole tree and mappers remain this provider's private shape.
    /// </summary>
    internal ContentEditableSnapshot ProjectEditable(
        ContentEditCoordinate coordinate,
        string entrySysId,
        CmaEntry entry,
        IReadOnlyCollection<Guid> selectedFieldIds,
        string? revision)
    {
        lock (_mutation)
        {
            var node = _nodes.GetValueOrDefault(coordinate.Item.ItemId)
                ?? throw new InvalidOperationException("Entry projection is unavailable.");
            var type = _typesByTemplateId.GetValueOrDefault(node.TemplateId)
                ?? throw new InvalidOperationException("Entry schema is unavailable.");
            var source = FromCma(entrySysId, type.Sys.Id, entry);
            var values = new Dictionary<Guid, string?>();
            // Ids are derived straight from sys ids here, so links map even to items this snapshot
            // does not hold.
            var context = EditableValueContext();
            foreach (var fieldId in selectedFieldIds)
            {
                values[fieldId] = null;
                if (GetFieldBinding(fieldId) is not { } binding ||
                    !string.Equals(binding.ContentTypeId, type.Sys.Id, StringComparison.Ordinal))
                    continue;
                var locale = binding.Field.Localized ? coordinate.Locale : DefaultLocale;
                if (source.Fields.TryGetValue(binding.Field.Id, out var byLocale) &&
                    byLocale.TryGetValue(locale, out var value))
                    values[fieldId] = FieldMapper.MapValue(binding.Field, value, context);
            }
            var (name, parentId) = IdentityOf(type, source, _options.NameFields, _options.SlugField,
                _options.ParentField, IsPageType(type, _options), DefaultLocale);
            var header = new ContentItemHeader(node.Id, name, node.TemplateId);
            return new(coordinate, header, parentId, values, revision,
                revision is null ? "CMA did not return the entry creation identity; reload before further editing." : null);
        }
    }

    internal (string Name, Guid ParentId) IdentityOf(CdaContentType type, string entrySysId, CmaEntry entry)
    {
        var source = FromCma(entrySysId, type.Sys.Id, entry);
        return IdentityOf(type, source, _options.NameFields, _options.SlugField,
            _options.ParentField, IsPageType(type, _options), DefaultLocale);
    }

    /// <summary>
    /// A non-page entry's parent is always its type's Blocks folder id. A page's parent comes from
    /// its parent link, or the content root when the link is absent.
    /// </summary>
    internal static (string Name, Guid ParentId) IdentityOf(
        CdaContentType type,
        CdaEntry source,
        IEnumerable<string> nameFields,
        string slugField,
        string parentField,
        bool isPage,
        string defaultLocale)
    {
        var name = NameOf(source, type, nameFields, slugField, defaultLocale);
        var parent = isPage ? ParentOf(source, parentField, defaultLocale) : ContentfulIds.BlocksFolder(type.Sys.Id);
        return (name, parent);
    }


    /// <summary>
    /// Records the owner's link targets first, then replaces its values and invalidates link
    /// caches. It restamps times, renames from the acknowledged fields, moves a page only when the
    /// new parent is held, and finally records publication. An unheld parent leaves the page where
    /// it was.
    /// </summary>
    internal void ApplyAcknowledgedEntry(Guid itemId, CmaEntry persisted, JsonObject acknowledgedFields)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node)
                || node.EntrySysId is not { } entrySysId
                || !_typesByTemplateId.TryGetValue(node.TemplateId, out var type))
            {
                // An owner this snapshot can't rebase still escalates its links off-clock.
                MarkLinksOffClockLocked(itemId, OwnLinkTargetsLocked(itemId), acknowledgedFields);
                return;
            }
            var before = OwnLinkTargetsLocked(itemId);
            try
            {
                var source = FromCma(entrySysId, type.Sys.Id, persisted);
                // Acknowledged values become the same raw shape a later delivery pass produces.
                var acknowledged = ContentfulRawFields.From(acknowledgedFields);
                // With the acknowledged fields in place, the name and parent below follow what was
                // acknowledged rather than the persisted CMA field map.
                source.Fields = acknowledged.ToDeliveryShape();
                node.SetValues(acknowledged,
                    new(ContentfulValueSource.Management,
                        ContentfulValueOrigin.WriteAcknowledgement, DateTimeOffset.UtcNow));
                InvalidateLinksLocked();
                StampStatistics(node, source.Sys);
                // RenameNode and MoveNode take `_mutation` again, which works because monitor
                // locks are reentrant.
                RenameNode(itemId, GetName(source, type, _options, DefaultLocale));
                if (IsPageType(type, _options))
                {
                    var parentId = ParentOf(source);
                    if (_nodes.ContainsKey(parentId))
                        MoveNode(itemId, parentId);
                }
                // Without a sys state, the publication is rebuilt from the persisted version
                // alone.
                SetPublicationState(itemId, persisted.SysState ?? new(persisted.Version, null, null, null));
            }
            catch (Exception)
            {
                // Partial mutation may have committed before the failure; mark the owner's links
                // off-clock before rethrowing.
                MarkLinksOffClockLocked(itemId, before, acknowledgedFields);
                throw;
            }
        }
    }

    private Guid ParentOf(CdaEntry source) => ParentOf(source, _options.ParentField, DefaultLocale);

    /// <summary>
    /// A missing, non-object or empty-id parent link gives the content root id; otherwise it gives
    /// the entry item id derived from the linked sys id.
    /// </summary>
    private static Guid ParentOf(CdaEntry source, string parentField, string defaultLocale)
    {
        if (GetLocalized(source.Fields, parentField, defaultLocale) is
                { ValueKind: JsonValueKind.Object } link
            && link.TryGetProperty("sys", out var sys)
            && sys.TryGetProperty("id", out var id)
            && id.GetString() is { Length: > 0 } sysId)
            return ContentfulIds.Entry(sysId);
        return ContentfulIds.Root;
    }

    /// <summary>
    /// Derives ids straight from sys ids whether or not they are held. AssetUrl formats the asset
    /// item id with "N", which is 32 hex digits without dashes.
    /// </summary>
    private static FieldValueContext EditableValueContext() => new()
    {
        ResolveEntry = sysId => ContentfulIds.Entry(sysId),
        ResolveAsset = sysId => ContentfulIds.Asset(sysId),
        AssetUrl = sysId => $"/-/media/{ContentfulIds.Asset(sysId):N}.ashx",
    };

    /// <summary>
    /// Fields are re-parsed into the delivery shape of field to locale to value. A JSON null for
    /// the fields throws InvalidOperationException.
    /// </summary>
    internal static CdaEntry FromCma(string id, string contentTypeId, CmaEntry entry) => new()
    {
        Sys = new()
        {
            Id = id,
            Type = "Entry",
            CreatedAt = entry.CreatedAt,
            UpdatedAt = entry.UpdatedAt,
            ContentType = new() { Sys = new() { Id = contentTypeId } },
        },
        Fields = entry.Fields.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>()
            ?? throw new InvalidOperationException("CMA fields are invalid."),
    };

    /// Set when a follow round fails outright; a suspect signal, never a claim the snapshot is
    /// fresher than the origin.
    public bool FollowFailed => _followFailed;

    internal void MarkFollowFailed() => _followFailed = true;

    /// When the first request awaiting this Snapshot started locally. Coalesced requests keep
    /// the earlier origin; a rejected or stale request never installs a successor.
    public DateTimeOffset? BehindSinceUtc { get { lock (_mutation) return _behindSinceUtc; } }
    /// <summary>
    /// Keeps the earliest time seen. Marking 5 and then 3 keeps 3, while a later 7 changes nothing.
    /// </summary>
    internal void MarkBehindSince(DateTimeOffset requestedUtc)
    {
        lock (_mutation)
            if (_behindSinceUtc is not { } existing || requestedUtc < existing)
                _behindSinceUtc = requestedUtc;
    }

    /// Link rows for one item, incoming or outgoing, with the origin and clock state a read
    /// response needs; built per read.
    public ContentfulGraphRead? GraphRead(Guid itemId, bool incoming)
    {
        lock (_mutation)
        {
            var rows = incoming ? LinksTo(itemId) : LinksFrom(itemId);
            if (rows is null)
                return null;

            _nodes.TryGetValue(itemId, out var located);
            return new(
                rows,
                Origin,
                FollowFailed,
                _graphOffClock || _offClockItems.Contains(itemId),
                located?.ValuesProvenance,
                BehindSinceUtc,
                false);
        }
    }

    /// Whether this item's link data may be stale against the delivery clock.
    public bool IsLinkDatumOffClock(Guid itemId)
    {
        lock (_mutation)
            return _graphOffClock || _offClockItems.Contains(itemId);
    }

    internal void MarkLinksOffClock(Guid itemId, JsonNode? acknowledged)
    {
        lock (_mutation) MarkLinksOffClockLocked(itemId, OwnLinkTargetsLocked(itemId), acknowledged);
    }

    /// Every distinct item this owner's rows resolve to — including rows naming targets this
    /// snapshot doesn't hold (the serve layer still mirrors those by id, so their reader labels
    /// must inherit the escalation too).
    private IReadOnlyList<Guid>? OwnLinkTargetsLocked(Guid itemId)
    {
        if (!_nodes.TryGetValue(itemId, out var node)) return [];
        try
        {
            return NodeLinkRowsLocked(node).Select(row => row.TargetItemId).ToArray();
        }
        catch (Exception)
        {
            return null; // unparseable retained values: treat every target as off-clock
        }
    }

    /// <summary>
    /// The owner is always flagged. With a coherent before-set and acknowledged JSON, every old
    /// target and every link found anywhere in the acknowledged fields is flagged. Sys ids not held
    /// map to their derived ids, so readers of unheld targets see the flag too.
    /// </summary>
    private void MarkLinksOffClockLocked(Guid itemId, IReadOnlyList<Guid>? before, JsonNode? acknowledged)
    {
        _offClockItems.Add(itemId);
        if (before is null || acknowledged is null)
        {
            // No before-set (a failed owner read) or no after-set: there is nothing coherent to
            // compare against, so the whole graph clock is suspect.
            _graphOffClock = true;
            return;
        }
        // Escalate the owner and every item its rows resolve to in either version — a
        // repointed edge leaves one of each.
        foreach (var item in before) _offClockItems.Add(item);
        foreach (var (kind, sysId) in LinksAnywhere(acknowledged))
            _offClockItems.Add(ResolveKnown(kind, sysId)
                ?? (kind == ContentfulLinkTargetKind.Entry ? ContentfulIds.Entry(sysId) : ContentfulIds.Asset(sysId)));
    }

    /// Link rows from an entry's Link, Array and RichText fields, including rows naming
    /// targets this snapshot doesn't hold.
    private IReadOnlyList<ContentfulLinkRow> NodeLinkRowsLocked(Node node)
    {
        if (node.EntrySysId is not { } sysId || node.Values is not { } values ||
            !_typesByTemplateId.TryGetValue(node.TemplateId, out var type))
            return [];
        var rows = new List<ContentfulLinkRow>();
        using var document = values.Open();
        foreach (var field in type.Fields)
        {
            if (field.Type is not "Link" and not "Array" and not "RichText") continue;
            if (!document.RootElement.TryGetProperty(field.Id, out var byLocale) ||
                byLocale.ValueKind != JsonValueKind.Object) continue;
            foreach (var locale in byLocale.EnumerateObject())
            foreach (var link in field.Type == "RichText"
                ? RichTextLinks(locale.Value)
                : FieldLinks(field, locale.Value))
            {
                var targetId = ResolveKnown(link.Kind, link.SysId)
                    ?? (link.Kind == ContentfulLinkTargetKind.Entry ? ContentfulIds.Entry(link.SysId) : ContentfulIds.Asset(link.SysId));
                rows.Add(new(node.Id, sysId, field.Id, locale.Name, link.Kind,
                    link.SysId, targetId, link.Placement, type.Sys.Id));
            }
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Depth-first over any JSON shape. Each object whose sys has type "Link", linkType Entry or
    /// Asset and a non-empty id yields a pair. An object like
    /// {"sys":{"type":"Link","linkType":"Asset","id":"x"}} gives (Asset, "x").
    /// </summary>
    private static IEnumerable<(ContentfulLinkTargetKind Kind, string SysId)> LinksAnywhere(JsonNode node)
    {
        var pending = new Stack<JsonNode?>();
        pending.Push(node);
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case JsonObject value:
                    if (value["sys"] is JsonObject sys
                        && sys["type"] is JsonValue type && type.TryGetValue<string>(out var t) && t == "Link"
                        && sys["linkType"] is JsonValue linkType && linkType.TryGetValue<string>(out var lt)
                        && LinkKind(lt) is { } kind
                        && sys["id"] is JsonValue id && id.TryGetValue<string>(out var i) && i.Length > 0)
                        yield return (kind, i);
                    foreach (var (_, child) in value) if (child is not null) pending.Push(child);
                    break;
                case JsonArray array:
                    foreach (var child in array) if (child is not null) pending.Push(child);
                    break;
            }
        }
    }

    /// Every issued id's current kind, delivery id, and (blobs only) URL, read under the
    /// mutation lock.
    public IReadOnlyList<(ContentfulIssuedIdKind Kind, string SysId, string? Url)> IssuedIds()
    {
        lock (_mutation)
        {
            var ids = new List<(ContentfulIssuedIdKind, string, string?)>(_ledgerById.Count + _mediaItems.Count);
            foreach (var record in _ledgerById.Values)
                ids.Add((record.IsAsset ? ContentfulIssuedIdKind.Asset : ContentfulIssuedIdKind.Entry, record.SysId, null));
            foreach (var node in _nodes.Values)
                if (node.AssetSysId is { } assetSysId && node.Asset is { Url: { Length: > 0 } url })
                    ids.Add((ContentfulIssuedIdKind.Blob, assetSysId, url));
            return ids;
        }
    }

    /// One locale's current file URL for an asset item: the blob's own URL for the default
    /// locale once the file is acknowledged (or no values are retained); otherwise that
    /// locale's retained `file.url`. Null off an asset item or when no URL is retained.
    public string? AssetFileUrl(Guid itemId, string locale)
    {
        if (string.IsNullOrEmpty(locale)) return null;
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node) || node.AssetSysId is null) return null;
            // The locale is compared ordinally, so a different casing of the default locale reads
            // the retained values instead of the blob url.
            if (string.Equals(locale, DefaultLocale, StringComparison.Ordinal) &&
                node.Asset is { } asset && (node.FileAcknowledged || node.Values is null))
                return asset.Url;
            return node.Values is { } raw && raw.TryGetValue(AssetFileField, locale, out var value) &&
                value.ValueKind == JsonValueKind.Object &&
                value.TryGetProperty("url", out var urlElement) &&
                urlElement.ValueKind == JsonValueKind.String &&
                urlElement.GetString() is { Length: > 0 } url
                ? (url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url)
                : null;
        }
    }

    // A listing-shaped projection of every media item. Width and height come only from a
    // resolved asset; MIME type, extension and size fall back to the pending facts.
    public IReadOnlyList<AssetListingProjection> ProjectAssetNodes()
    {
        lock (_mutation)
        {
            var result = new List<AssetListingProjection>(_mediaItems.Count);
            foreach (var mediaId in _mediaItems)
            {
                // Ids whose node is gone or is no longer an asset are skipped.
                if (!_nodes.TryGetValue(mediaId, out var node) || node.AssetSysId is null) continue;
                var asset = node.Asset;
                var pending = node.PendingAsset;
                var extension = asset?.Extension ?? pending?.Extension;
                // `MimeType` stays this asset's own attested type, never one synthesized from
                // the extension.
                result.Add(new AssetListingProjection(
                    node.Id, node.Name, node.Path,
                    asset?.MimeType ?? pending?.MimeType, extension,
                    FileName: AssetFileNameLocked(node)
                        ?? (string.IsNullOrWhiteSpace(extension) ? null : node.Name + "." + extension.TrimStart('.')),
                    Size: asset?.Size ?? pending?.Size,
                    Width: asset?.Width, Height: asset?.Height,
                    UpdatedUtc: node.UpdatedUtc,
                    Publication: node.Publication ?? _publicationStates.GetValueOrDefault(mediaId)));
            }
            return result;
        }
    }

    /// The retained `file.fileName` for this asset's default locale — the uploaded original.
    /// Null once the file is acknowledged or when no values are retained; cached per values.
    private string? AssetFileNameLocked(Node node)
    {
        if (node.FileAcknowledged || node.Values is not { } raw) return null;
        if (node.Derived is { AssetFileNameRead: true } cached) return cached.AssetFileName;
        string? value = null;
        if (raw.TryGetValue(AssetFileField, DefaultLocale, out var element) &&
            element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("fileName", out var name) &&
            name.ValueKind == JsonValueKind.String &&
            name.GetString() is { } fileName && fileName.Trim().Length > 0)
            value = fileName.Trim();
        (node.Derived ??= new()).AssetFileName = value;
        node.Derived.AssetFileNameRead = true;
        return value;
    }

    /// Rebases one asset node's acknowledged facts out of the accepted CMA read — the
    /// asset-side twin of `ApplyAcknowledgedEntry`. The retained values are replaced by the
    /// acknowledged fields; updated time, name and publication state follow the persisted
    /// version directly.
    internal void ApplyAcknowledgedAsset(Guid itemId, CmaAsset persisted)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node) || node.AssetSysId is not { } sysId) return;
            var acknowledged = ContentfulRawFields.From(persisted.Fields);
            node.SetValues(acknowledged, new(
                ContentfulValueSource.Management,
                ContentfulValueOrigin.WriteAcknowledgement, DateTimeOffset.UtcNow));
            if (persisted.UpdatedAt is { } updatedAt) node.UpdatedUtc = updatedAt.ToUniversalTime();
            // Derived from the acknowledged title/file.fileName, collision-avoided against
            // current siblings by appending the sys id's leading fragment.
            var name = AcknowledgedAssetNameLocked(node, sysId, acknowledged.ToDeliveryShape());
            if (!string.Equals(name, node.Name, StringComparison.Ordinal)) RenameNode(itemId, name);
            SetPublicationState(itemId, persisted.SysState ?? new(persisted.Version, null, null, null));
        }
    }

    /// <summary>
    /// Takes the title, else the file name without extension, else the sys id, sanitized. A
    /// case-insensitive name clash with any other media item appends the sys id's first six
    /// characters, so "Hero" with sys id "promoAsset" becomes "Hero-promoA".
    /// </summary>
    private string AcknowledgedAssetNameLocked(Node node, string sysId, Dictionary<string, Dictionary<string, JsonElement>> fields)
    {
        var title = GetLocalized(fields, "title", DefaultLocale) is { ValueKind: JsonValueKind.String } titleElement
            ? titleElement.GetString() : null;
        var fileName = GetLocalized(fields, AssetFileField, DefaultLocale) is { ValueKind: JsonValueKind.Object } fileObject
                       && fileObject.TryGetProperty("fileName", out var fileNameElement)
                       && fileNameElement.ValueKind == JsonValueKind.String
            ? fileNameElement.GetString() : null;
        var name = Sanitize(!string.IsNullOrWhiteSpace(title) ? title : Path.GetFileNameWithoutExtension(fileName ?? sysId));
        return _mediaItems.Any(other => other != node.Id
            && _nodes.TryGetValue(other, out var sibling)
            && string.Equals(sibling.Name, name, StringComparison.OrdinalIgnoreCase))
                ? name + "-" + sysId[..Math.Min(6, sysId.Length)]
                : name;
    }

    /// Whole retained asset values with their clock state, read under the mutation lock.
    /// Null off an asset item or when no values are retained.
    public ContentfulAssetValueRead? AssetValueRead(Guid itemId)
    {
        // IsLinkDatumOffClock and BehindSinceUtc take `_mutation` again inside this lock, which
        // reentrancy allows.
        lock (_mutation)
            return _nodes.TryGetValue(itemId, out var node) && node.AssetSysId is { } sysId && node.Values is { } raw
                ? new(itemId, sysId, raw, node.ValuesProvenance, Origin,
                    FollowFailed, IsLinkDatumOffClock(itemId), BehindSinceUtc)
                : null;
    }

    /// <summary>
    /// Null for snapshots built without an origin, such as Empty. Values then carry no provenance.
    /// </summary>
    public ContentfulSnapshotOrigin? Origin { get; }

    /// Whole retained entry values plus content type id, read under the mutation lock.
    public ContentfulEntryValues? ValuesOf(Guid itemId)
    {
        // Requires an entry with retained values whose template still maps to a type; anything
        // else gives null.
        lock (_mutation)
            return _nodes.TryGetValue(itemId, out var node) && node.EntrySysId is { } sysId && node.Values is { } raw &&
                _typesByTemplateId.TryGetValue(node.TemplateId, out var type)
                    ? new ContentfulEntryValues(itemId, sysId, type.Sys.Id, raw, node.ValuesProvenance)
                    : null;
    }

    /// Null when this Snapshot does not currently own the item as an entry *with values*:
    /// asset items, not-yet-acknowledged entries, and unknown ids are misses, so this never
    /// fabricates an empty collection for them.
    public IReadOnlyList<ContentfulLinkRow>? LinksFrom(Guid itemId)
    {
        // A held entry with values but no outgoing rows gives an empty list, not null. Links()
        // builds the index lazily under this lock.
        lock (_mutation)
            return _nodes.TryGetValue(itemId, out var node) && node.EntrySysId is not null && node.Values is not null
                ? Links().From.GetValueOrDefault(itemId) ?? []
                : null;
    }

    public IReadOnlyList<ContentfulLinkRow>? LinksTo(Guid itemId)
    {
        // Held entries and assets qualify, as do ledger-only ids that are not tombstoned, which
        // can still be targets of rows. Folders, roots and unknown ids give null.
        lock (_mutation)
            return (_nodes.TryGetValue(itemId, out var node)
                    ? node.EntrySysId is not null || node.AssetSysId is not null
                    : _ledgerById.ContainsKey(itemId) && !_tombstones.Contains(itemId))
                ? Links().To.GetValueOrDefault(itemId) ?? []
                : null;
    }

    /// Retained delivery JSON as `{ fieldApiId: { locale: value } }`. Null when the item holds
    /// no values (drafts).
    internal JsonObject? RawFieldsOf(Guid itemId)
    {
        // Converts the retained values on each call, so each caller gets a separate JsonObject.
        lock (_mutation)
            return _nodes.TryGetValue(itemId, out var node) && node.Values is { } raw ? raw.ToJsonObject() : null;
    }

    /// Display values from the same latest snapshot used for navigation metadata. Shared
    /// fields use the default locale; localized fields use the requested declared locale,
    /// falling back to the default. `null` when this Snapshot doesn't hold the item.
    public IReadOnlyDictionary<Guid, string>? DisplayValuesOf(Guid itemId, string locale)
    {
        lock (_mutation)
        {
            if (!_nodes.TryGetValue(itemId, out var node)) return null;
            var display = new Dictionary<Guid, string>();
            if (node.Values is not { } raw || !_shapes.TryGetValue(node.TemplateId, out var shape)) return display;
            // A null locale is looked up as the empty string, which matches no declared locale, so
            // only shared fields are returned.
            _declaredLocales.TryGetValue(locale ?? string.Empty, out var declaredLocale);

            // Slots are indexed once per values tree, then shared and localized fields are read
            // from them.
            using var document = raw.Open();
            var slots = shape.Slots(document.RootElement);
            foreach (var field in shape.Shared)
                if (Effective(slots[field.Index], field, DefaultLocale) is { } value &&
                    FieldMapper.MapValue(field.Field, value, _valueContext) is { } projected)
                    display[field.Id] = projected;
            if (declaredLocale is null) return display;
            foreach (var field in shape.Localized)
                if (Effective(slots[field.Index], field, declaredLocale) is { } value &&
                    FieldMapper.MapValue(field.Field, value, _valueContext) is { } projected)
                    display[field.Id] = projected;
            return display;
        }
    }

    // Immutable shape analysis per content type: field ids, slot indexes and reference flags
    // are computed once instead of once per entry inside the read paths.
    private static Dictionary<Guid, TypeShape> BuildShapes(
        IEnumerable<KeyValuePair<Guid, CdaContentType>> types, ContentfulOptions options) =>
        types.ToDictionary(
            pair => pair.Key,
            pair => new TypeShape(pair.Value, options.ParentField));

    /// Effective value for one locale, falling back to the default locale; shared fields
    /// always read the default locale.
    private JsonElement? Effective(JsonElement byLocale, FieldShape field, string locale)
    {
        if (byLocale.ValueKind != JsonValueKind.Object) return null;
        if (!field.Field.Localized)
            return byLocale.TryGetProperty(DefaultLocale, out var shared) ? shared : null;
        if (byLocale.TryGetProperty(locale, out var localized)) return localized;
        return byLocale.TryGetProperty(DefaultLocale, out var fallback) ? fallback : null;
    }

    /// Walks a node's retained values by the type's precomputed shape: shared fields once at
    /// the default locale, localized fields once per snapshot locale.
    private IEnumerable<(FieldShape Field, JsonElement Value)> DisplayedValues(
        TypeShape shape, JsonElement[] slots)
    {
        foreach (var field in shape.Shared)
            if (Effective(slots[field.Index], field, DefaultLocale) is { } value) yield return (field, value);
        foreach (var locale in Locales)
            foreach (var field in shape.Localized)
                if (Effective(slots[field.Index], field, locale) is { } value) yield return (field, value);
    }

    /// Contentful identity values resolved through this snapshot's own indexes.
    private FieldValueContext CreateValueContext() => new()
    {
        ResolveEntry = sysId => _entryIdsBySysId.GetValueOrDefault(sysId),
        ResolveAsset = sysId => _assetIdsBySysId.GetValueOrDefault(sysId),
        AssetUrl = sysId => _assetIdsBySysId.TryGetValue(sysId, out var id)
            ? $"/-/media/{id:N}.ashx" : null,
    };

    /// Text projection for interactive search: stored display values, normalized,
    /// deduplicated, computed once per values.
    private IReadOnlyList<string> SearchTextsLocked(Node node)
    {
        if (node.Values is not { } raw || !_shapes.TryGetValue(node.TemplateId, out var shape)) return [];
        var facts = node.Derived ??= new();
        if (facts.SearchTexts is { } cached) return cached;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var texts = new List<string>();
        using var document = raw.Open();
        foreach (var (field, value) in DisplayedValues(shape, shape.Slots(document.RootElement)))
        {
            if (field.Field.Type is not ("Symbol" or "Text" or "RichText") ||
                FieldMapper.MapValue(field.Field, value, _valueContext) is not { } projected)
                continue;
            var text = field.Field.Type == "RichText"
                ? WebUtility.HtmlDecode(RichTextTags.Replace(projected, " "))
                : projected;
            if (seen.Add(text)) texts.Add(text);
        }
        return facts.SearchTexts = texts.ToArray();
    }

    /// Resolved entry/asset targets across every link shape, walked once per raw values object
    /// and ledger version.
    private IReadOnlyList<Guid> FieldLinkTargetsLocked(Node node)
    {
        var cached = node.Derived;
        if (cached?.LinkTargets is { } remembered && cached.LinkTargetsLedger == _ledgerVersion)
            return remembered;
        var targets = new List<Guid>();
        if (node.Values is not { } raw || !_shapes.TryGetValue(node.TemplateId, out var shape) ||
            !shape.Fields.Any(field => (field.IsReference || field.Field.Type == "RichText") && !field.IsParent))
            return Remember(targets);

        // Stores the result and the current ledger version on the node, so the early empty result
        // is cached as well.
        IReadOnlyList<Guid> Remember(List<Guid> resolved)
        {
            var facts = node.Derived ??= new();
            facts.LinkTargets = resolved;
            facts.LinkTargetsLedger = _ledgerVersion;
            return resolved;
        }

        using var document = raw.Open();
        // Slot-indexed walk: every non-parent reference-capable slot projects.
        foreach (var (field, value) in DisplayedValues(shape, shape.Slots(document.RootElement)))
        {
            if (!field.IsReference && field.Field.Type != "RichText") continue;
            if (field.IsParent) continue;
            foreach (var link in field.Field.Type == "RichText"
                ? RichTextLinks(value) : FieldLinks(field.Field, value))
            {
                if (ResolveKnown(link.Kind, link.SysId) is { } target)
                    targets.Add(target);
            }
        }
        return Remember(targets);
    }

    /// Every held asset a Node's retained values name through its declared schema.
    private List<Guid> ReferencedAssetsLocked(Node node)
    {
        var result = new List<Guid>();
        if (node.Values is not { } raw || !_shapes.TryGetValue(node.TemplateId, out var shape) ||
            !shape.Fields.Any(field => field.IsReference))
            return result;
        using var document = raw.Open();
        // Slot-indexed walk: every reference-capable slot projects, asset subset resolved.
        foreach (var (field, value) in DisplayedValues(shape, shape.Slots(document.RootElement)))
        {
            if (!field.IsReference) continue;
            foreach (var link in FieldLinks(field.Field, value))
                if (link.Kind == ContentfulLinkTargetKind.Asset &&
                    _assetIdsBySysId.TryGetValue(link.SysId, out var assetId) &&
                    _assetSysIds.ContainsKey(assetId))
                    result.Add(assetId);
        }
        return result;
    }

    /// <summary>
    /// Returns null for a sys id not indexed; callers then fall back to the derived id for the same
    /// sys id.
    /// </summary>
    private Guid? ResolveKnown(ContentfulLinkTargetKind kind, string sysId) => kind switch
    {
        ContentfulLinkTargetKind.Entry when _entryIdsBySysId.TryGetValue(sysId, out var entry) =>
            entry,
        ContentfulLinkTargetKind.Asset when _assetIdsBySysId.TryGetValue(sysId, out var asset) =>
            asset,
        _ => null,
    };

    /// <summary>
    /// Lazily builds owner-to-rows and target-to-rows maps from every node and caches them until
    /// InvalidateLinksLocked. Owners without rows get no entry in the from-map. The caller must
    /// hold `_mutation`.
    /// </summary>
    private LinkIndex Links()
    {
        var cached = _linkIndex;
        if (cached is not null) return cached;

        var from = new Dictionary<Guid, IReadOnlyList<ContentfulLinkRow>>();
        var grouped = new Dictionary<Guid, List<ContentfulLinkRow>>();
        foreach (var node in _nodes.Values)
        {
            var rows = NodeLinkRowsLocked(node);
            foreach (var row in rows)
            {
                if (grouped.TryGetValue(row.TargetItemId, out var list))
                    list.Add(row);
                else
                    grouped[row.TargetItemId] = [row];
            }
            if (rows.Count > 0) from[node.Id] = rows;
        }
        cached = new LinkIndex(from, grouped.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<ContentfulLinkRow>)pair.Value.ToArray()));
        _linkIndex = cached;
        return cached;
    }

    /// <summary>
    /// Dropping the index forces Links() to rebuild it. Bumping the version invalidates every
    /// node's cached link targets at once, without touching each node.
    /// </summary>
    private void InvalidateLinksLocked()
    {
        _linkIndex = null;
        _ledgerVersion++;
    }

    /// <summary>
    /// A Link field yields at most one row with Field placement. An Array of links yields one row
    /// per item with FieldItem placement. Other arrays, such as Symbols, and elements without a sys
    /// id yield nothing.
    /// </summary>
    private static IEnumerable<(ContentfulLinkTargetKind Kind, string SysId, ContentfulLinkPlacement Placement)>
        FieldLinks(CdaContentTypeField field, JsonElement value)
    {
        if (field.Type == "Link" && LinkKind(field.LinkType) is { } kind &&
            LinkSysId(value) is { } sysId)
            yield return (kind, sysId, ContentfulLinkPlacement.Field);
        else if (field.Type == "Array" && field.Items?.Type == "Link" &&
            LinkKind(field.Items.LinkType) is { } itemKind &&
            value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray())
                if (LinkSysId(item) is { } itemSysId)
                    yield return (itemKind, itemSysId, ContentfulLinkPlacement.FieldItem);
    }

    /// <summary>
    /// Recurses through "content" arrays. Only the five embedded and hyperlink node types yield a
    /// row, read from data.target. A paragraph holding an "entry-hyperlink" to "x" gives (Entry,
    /// "x", RichTextHyperlink).
    /// </summary>
    private static IEnumerable<(ContentfulLinkTargetKind Kind, string SysId, ContentfulLinkPlacement Placement)>
        RichTextLinks(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) yield break;
        var nodeType = node.TryGetProperty("nodeType", out var type) && type.ValueKind == JsonValueKind.String
            ? type.GetString() : null;
        var link = nodeType switch
        {
            "embedded-entry-block" => (ContentfulLinkTargetKind.Entry, ContentfulLinkPlacement.RichTextBlock),
            "embedded-entry-inline" => (ContentfulLinkTargetKind.Entry, ContentfulLinkPlacement.RichTextInline),
            "embedded-asset-block" => (ContentfulLinkTargetKind.Asset, ContentfulLinkPlacement.RichTextBlock),
            "entry-hyperlink" => (ContentfulLinkTargetKind.Entry, ContentfulLinkPlacement.RichTextHyperlink),
            "asset-hyperlink" => (ContentfulLinkTargetKind.Asset, ContentfulLinkPlacement.RichTextHyperlink),
            _ => ((ContentfulLinkTargetKind, ContentfulLinkPlacement)?)null,
        };
        if (link is { } value && node.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("target", out var target)
            && LinkSysId(target) is { } sysId)
            yield return (value.Item1, sysId, value.Item2);
        if (!node.TryGetProperty("content", out var content)) yield break;
        if (content.ValueKind != JsonValueKind.Array) yield break;
        foreach (var child in content.EnumerateArray())
            foreach (var nested in RichTextLinks(child)) yield return nested;
    }

    /// <summary>
    /// Compared case-insensitively; any other link type, such as a tag or space link, gives null
    /// and is not followed.
    /// </summary>
    private static ContentfulLinkTargetKind? LinkKind(string? linkType)
    {
        if (string.Equals(linkType, "Entry", StringComparison.OrdinalIgnoreCase)) return ContentfulLinkTargetKind.Entry;
        return string.Equals(linkType, "Asset", StringComparison.OrdinalIgnoreCase) ? ContentfulLinkTargetKind.Asset : null;
    }

    /// <summary>
    /// {"sys":{"id":"x"}} gives "x". Non-object values, non-string ids and empty ids give null.
    /// </summary>
    private static string? LinkSysId(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty("sys", out var sys) && sys.ValueKind == JsonValueKind.Object
            && sys.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
            && id.GetString() is { Length: > 0 } sysId ? sysId : null;

    /// <summary>
    /// Strips anything between angle brackets; entities are decoded afterwards by the search-text
    /// step.
    /// </summary>
    private static readonly Regex RichTextTags = new("<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// A mutable tree node owned by the snapshot; readers receive clones from CloneNode.
    /// </summary>
    public sealed class Node
    {
        public required Guid Id { get; init; }
        public required string Name { get; set; }
        public required Guid TemplateId { get; init; }
        public string? CollectionOf { get; init; }
        public required Guid ParentId { get; set; }
        public required string Path { get; set; }
        public ContentfulRawFields? Values { get; private set; }

        /// Refresh clock for this node's `Values`; set together with them in `SetValues`, and
        /// null whenever `Values` is null.
        public ContentfulValueProvenance? ValuesProvenance { get; private set; }

        /// <summary>
        /// Per-values cache of search texts, link targets and asset file name, cleared by
        /// SetValues.
        /// </summary>
        internal DerivedValueFacts? Derived { get; set; }

        /// <summary>
        /// Provenance is kept only alongside values. Every call resets the derived caches, so
        /// cached texts never outlive the values they came from.
        /// </summary>
        internal void SetValues(ContentfulRawFields? values, ContentfulValueProvenance? provenance)
        {
            Values = values;
            ValuesProvenance = values is null ? null : provenance;
            Derived = null;
        }
        /// <summary>
        /// Spaced by 100 per sibling at build; null for folders, roots, assets and unplaced
        /// entries.
        /// </summary>
        public int? SortOrder { get; set; }
        /// <summary>
        /// Set when a page's parent link named an entry this snapshot could not place it under;
        /// MoveNode clears it.
        /// </summary>
        public bool ParentUnavailable { get; set; }
        /// <summary>
        /// Set on entries reached by no root, whose path ends in "~unplaced"; MoveNode clears it.
        /// </summary>
        public bool Unplaced { get; set; }

        /// Upstream wire measurement corroborating a pending media item's bytes;
        /// see `PendingAssetFacts`. Null once resolved, and always null on
        /// non-pending media nodes.
        public PendingAssetFacts? PendingAsset { get; set; }
        public Ixrovik.Content.ContentItemHeader Header => new(Id, Name, TemplateId);

        // Core asset facts (may be present without resolving the uploaded file).
        public AssetMediaInfo? Asset { get; set; }
        /// <summary>
        /// Once true, AssetFileUrl serves the blob url for the default locale and the retained file
        /// name is no longer reported.
        /// </summary>
        public bool FileAcknowledged { get; set; }
        public string? EntrySysId { get; init; }
        public string? AssetSysId { get; init; }
        /// <summary>
        /// Upload-pipeline diagnostics surfaced while an asset file is being staged; see
        /// <see cref="MediaUploadSagaState"/>.
        /// </summary>
        public MediaUploadSagaState? UploadState { get; set; }

        public DateTimeOffset? CreatedUtc { get; set; }
        public DateTimeOffset? UpdatedUtc { get; set; }
        public PublicationState? Publication { get; set; }
        /// <summary>
        /// The list order is the sibling order: the build sort for built nodes, append order for
        /// later additions.
        /// </summary>
        public List<Guid> Children { get; } = new();
    }

    /// <summary>
    /// PublishedVersion and PublishedAtUtc are null for drafts. LocallyModified is set only through
    /// MarkPublicationModified.
    /// </summary>
    public sealed record PublicationState(
        int? PublishedVersion,
        DateTimeOffset? PublishedAtUtc,
        int KnownVersion,
        bool Archived,
        bool LocallyModified = false)
    {
        /// <summary>
        /// Set when a management answer could not tell the publication.
        /// </summary>
        public bool Unknown { get; init; }
    }

    public sealed record ContentfulFieldBinding(string ContentTypeId, CdaContentTypeField Field);

    public sealed record AssetMediaInfo(
        Guid BlobId,
        string Url,
        string? MimeType,
        string? Extension,
        long? Size,
        int? Width,
        int? Height);

    public sealed record PendingAssetFacts(
        Guid BlobId,
        string? MimeType,
        string? Extension,
        long? Size,
        int? Width,
        int? Height);

    public sealed record EntryProjection(
        Guid Id,
        string Name,
        string Path,
        Guid TemplateId,
        DateTimeOffset? UpdatedUtc,
        IReadOnlyList<string> SearchTexts,
        string? SysId = null)
    {
        /// <summary>
        /// Matches a case-insensitive substring of the name or any search text, or an exact sys id
        /// or Guid after trimming. For example " abc123 " matches SysId "ABC123".
        /// </summary>
        public bool MatchesText(string text) =>
            Name.Contains(text, StringComparison.OrdinalIgnoreCase) ||
            SearchTexts.Any(value => value.Contains(text, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(SysId, text.Trim(), StringComparison.OrdinalIgnoreCase) ||
            Guid.TryParse(text.Trim(), out var id) && id == Id;
    }

    internal sealed class DerivedValueFacts
    {
        internal IReadOnlyList<string>? SearchTexts;
        internal IReadOnlyList<Guid>? LinkTargets;
        /// <summary>
        /// Ledger version at which LinkTargets was computed.
        /// </summary>
        internal long LinkTargetsLedger;
        internal string? AssetFileName;
        internal bool AssetFileNameRead;
    }

    private sealed record LinkIndex(
        IReadOnlyDictionary<Guid, IReadOnlyList<ContentfulLinkRow>> From,
        IReadOnlyDictionary<Guid, IReadOnlyList<ContentfulLinkRow>> To);

    /// <summary>
    /// Fields keeps only non-omitted fields, and Index is the position in that filtered list.
    /// Shared and Localized split the same FieldShape objects, so slot indexes stay valid in both.
    /// </summary>
    private sealed class TypeShape
    {
        private readonly Dictionary<string, int> _indexByApiId = new(StringComparer.Ordinal);

        internal TypeShape(CdaContentType type, string parentField)
        {
            Type = type;
            Fields = type.Fields
                .Where(field => !field.Omitted)
                .Select((field, index) => new FieldShape(
                    field,
                    ContentfulIds.TemplateField(type.Sys.Id, field.Id),
                    index,
                    IsEntryOrAssetReference(field),
                    string.Equals(field.Id, parentField, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            Shared = Fields.Where(field => !field.Field.Localized).ToArray();
            Localized = Fields.Where(field => field.Field.Localized).ToArray();
            foreach (var field in Fields)
                _indexByApiId.TryAdd(field.Field.Id, field.Index);
        }

        internal CdaContentType Type { get; }
        internal FieldShape[] Fields { get; }
        internal FieldShape[] Shared { get; }
        internal FieldShape[] Localized { get; }

        /// <summary>
        /// One slot per shaped field. Properties that are not objects or not in the schema are
        /// ignored, and missing slots keep a default element of Undefined kind, which Effective
        /// treats as no value.
        /// </summary>
        internal JsonElement[] Slots(JsonElement root)
        {
            var slots = new JsonElement[Fields.Length];
            foreach (var property in root.EnumerateObject())
                if (_indexByApiId.TryGetValue(property.Name, out var index) &&
                    property.Value.ValueKind == JsonValueKind.Object)
                    slots[index] = property.Value;
            return slots;
        }
    }

    /// <summary>
    /// IsParent marks the configured parent field, which FieldLinkTargetsLocked skips.
    /// </summary>
    private sealed record FieldShape(CdaContentTypeField Field, Guid Id, int Index, bool IsReference, bool IsParent);
}
