/*
 * Connects the edit service's item descriptors to the content-store contract. Helpers turn a store
 * id, item id and locale into a ContentRef, then ask the store's browse, editable, type or access
 * face for descriptions, listings, parents or permissions. Faces come from OwnOrAmbientBackendOf,
 * which uses the service's own ContentReads when _contentStores is set and the ambient
 * ContractPublishReads stores otherwise. Most helpers catch exceptions and answer null or false,
 * so null usually means "could not tell" rather than "absent". A lazily resolved or pinned
 * dispatcher and the created-graph checks, which decide whether a copy or create operation may be
 * undone, complete the bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Browse;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Providers;
using Ixrovik.Security;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Builds a contract row for one item at a locale and an optional persisted version. It
        /// answers null when there are no own stores, the coordinate is blank or uses the "*"
        /// locale, either face is missing, the item is not described, or anything throws. With
        /// movingAsVersionZero set, a moving current version is reported as version 0 instead of
        /// being mapped through PersistedVersionOf.
        /// </summary>
        private ContractRow? DescribeExactCoordinate(string storeId, Guid itemId, string locale, int? version, bool movingAsVersionZero = false)
        {
            if (_contentStores == null || string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty ||
                string.IsNullOrWhiteSpace(locale) || locale == "*")
                return null;
            try
            {
                // The backend from ContentReads supplies the faces only when the current person
                // read route routes and reads this store as a person. Otherwise backend stays null
                // and both faces come straight from the _contentStores capabilities.
                var backend = _contentRegistry != null && PersonReadRoute.Current is { Routes: true }
                    && PersonReadRoute.ReadsAsPerson(storeId)
                        ? ContentReads!.Resolve(storeId) : null;
                var browse = backend?.Browse ?? _contentStores.GetCapability<IContentBrowse>(storeId);
                var editable = backend?.Editable ?? _contentStores.GetCapability<IEditableContent>(storeId);
                if (browse == null || editable == null)
                    return null;
                // Example: version 3 uses SelectorForPersistedVersion(3), while null, 0 or -1 all
                // read VersionSelector.Current.
                var selector = version.HasValue && version.Value > 0
                    ? editable.SelectorForPersistedVersion(version.Value)
                    : VersionSelector.Current;
                var stub = browse.Describe(new ContentRef(storeId, itemId, locale, selector));
                if (stub == null)
                    return null;
                // Example: with version null and the flag set, a stub whose reference version is
                // moving yields ContractRow(stub, 0). With the flag clear, the editable face maps
                // that same moving version.
                if (movingAsVersionZero && stub.Reference.Version.IsMoving && (version == null || version.Value <= 0))
                    return new ContractRow(stub, 0);
                return new ContractRow(stub, editable.PersistedVersionOf(stub.Reference.Version));
            }
            catch (Exception)
            {
                // A throwing face or description is folded into null, the same answer as "not
                // found".
                return null;
            }
        }

        /// <summary>
        /// Describes the content type behind a store's native type id through the backend's
        /// type face; an unknown type stays null.
        /// </summary>
        private ContentTypeView? DescribeStoreType(string storeId, Guid nativeTypeId)
        {
            if (_contentStores == null || string.IsNullOrWhiteSpace(storeId) || nativeTypeId == Guid.Empty)
                return null;
            try
            {
                // The native id is first mapped to a type key, and only a non-empty key is
                // described. An unresolved backend or type face leaves both values null.
                var types = OwnOrAmbientBackendOf(storeId)?.Types;
                var typeKey = types?.TypeKeyOf(storeId, nativeTypeId);
                return string.IsNullOrEmpty(typeKey) ? null : types!.DescribeType(storeId, typeKey!);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Without own stores, the lookup falls back to the static ContractTypes table keyed by
        /// store and native id.
        /// </summary>
        private ContentTypeView? CreateTypeOf(string storeId, Guid nativeTypeId)
            => _contentStores != null
                ? DescribeStoreType(storeId, nativeTypeId)
                : ContractTypes.TypeById(storeId, nativeTypeId);
        /// <summary>
        /// Same own-or-static split as CreateTypeOf, but keyed by type key. A blank store or an
        /// empty key returns null before any lookup, and exceptions also give null.
        /// </summary>
        private ContentTypeView? CreateTypeByKey(string storeId, string typeKey)
        {
            if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrEmpty(typeKey)) return null;
            try
            {
                return _contentStores != null ? OwnOrAmbientBackendOf(storeId)?.Types?.DescribeType(storeId, typeKey)
                    : ContractTypes.TypeByKey(storeId, typeKey);
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Maps a native type id to its type key through the backend's type face, or through
        /// ContractTypes.KeyOf when there are no own stores. A blank store or Guid.Empty gives
        /// null.
        /// </summary>
        private string? CreateTypeKeyOf(string storeId, Guid nativeTypeId)
        {
            if (string.IsNullOrWhiteSpace(storeId) || nativeTypeId == Guid.Empty) return null;
            try
            {
                return _contentStores != null ? OwnOrAmbientBackendOf(storeId)?.Types?.TypeKeyOf(storeId, nativeTypeId)
                    : ContractTypes.KeyOf(storeId, nativeTypeId);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Decides importability from a known type key for the native type id, or else from an
        /// item that can be described at that id in the given store.
        /// </summary>
        internal bool ImportTemplateIsDefined(string storeId, string? locale, Guid nativeTypeId)
        {
            if (string.IsNullOrWhiteSpace(storeId) || nativeTypeId == Guid.Empty) return false;
            // Without own stores, both checks use the static tables: either a known key or a
            // described row for the native id is enough.
            if (_contentStores == null)
                return ContractTypes.KeyOf(storeId, nativeTypeId) != null
                       || ContractRowReads.Describe(storeId, nativeTypeId, locale) != null;
            string? key;
            // A failing type lookup counts as "no key", so the item-description fallback still
            // runs.
            try { key = OwnOrAmbientBackendOf(storeId)?.Types?.TypeKeyOf(storeId, nativeTypeId); }
            catch (Exception) { key = null; }
            // The native type id is also tried as an item id at the current version. A null locale
            // reaches DescribeExactCoordinate, whose blank check then returns null.
            return !String.IsNullOrEmpty(key) || DescribeExactCoordinate(storeId, nativeTypeId, locale!, null) != null;
        }
        private ContentTypeView? DescribeRowType(ContractRow? row)
        {
            // Describes the type named by the row stub's Type key, and only when the service has
            // its own stores. An empty key, a null row or a failure gives null.
            if (_contentStores == null || row == null || string.IsNullOrEmpty(row.Stub.Type)) return null;
            try { return OwnOrAmbientBackendOf(row.StoreId)?.Types?.DescribeType(row.StoreId, row.Stub.Type); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Read order is pin, then cached value, then a fresh resolve, so any pin always outranks
        /// both the cache and service-locator resolution.
        /// </summary>
        internal ContractEditDispatcher? ContractDispatcher
        {
            get
            {
                var pin = Volatile.Read(ref _contractDispatcherPin);
                if (pin != null) return pin.Dispatcher;                       // external override
                var cached = Volatile.Read(ref _contractDispatcher);
                if (cached != null) return cached;
                // Several threads may resolve at once. CompareExchange publishes only the first
                // non-null result, and the losers return that winner, so all readers share one
                // instance. A null resolve is not cached and is retried on the next read.
                var resolved = Resolve(_extensions);
                return resolved == null ? null
                    : Interlocked.CompareExchange(ref _contractDispatcher, resolved, null) ?? resolved;
            }
            // The setter always wraps the value in a new pin. Assigning null therefore still pins,
            // and later reads return null without resolving.
            set { Volatile.Write(ref _contractDispatcherPin, new ContractDispatcherPin(value)); }
        }

        /// <summary>
        /// Builds a dispatcher from the global service provider, wrapping the stores with
        /// PersonReadRoute.ScopeAware. It answers null when there is no provider or no
        /// IContentStores registration. Missing route bindings or replay chain are replaced by new
        /// instances built with the arguments shown, and IContentChanges may stay null. Any
        /// exception also yields null.
        /// </summary>
        private static ContractEditDispatcher? Resolve(IContentExtensions? extensions)
        {
            try
            {
                var provider = ServiceLocator.ServiceProvider;
                if (provider == null) return null;
                if (provider.GetService(typeof(IContentStores)) is not IContentStores stores)
                    return null;
                var bindings = (provider.GetService(typeof(ContractRouteBindings)) as ContractRouteBindings)
                    ?? new ContractRouteBindings(4096, null, null);
                var changes = provider.GetService(typeof(IContentChanges)) as IContentChanges;
                var chain = (provider.GetService(typeof(ContractReplayChain)) as ContractReplayChain)
                    ?? new ContractReplayChain(4096, null, null, null);
                return new ContractEditDispatcher(PersonReadRoute.ScopeAware(stores), bindings, changes, chain, extensions);
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses the service's own ContentReads when _contentStores is set, and otherwise the
        /// ambient ContractPublishReads.Stores. Either may be null, giving null. Exceptions from
        /// Resolve reach the callers, which catch them.
        /// </summary>
        private ContentBackend? OwnOrAmbientBackendOf(string storeId)
        {
            var stores = _contentStores != null ? ContentReads : ContractPublishReads.Stores;
            return stores?.Resolve(storeId);
        }

        /// <summary>
        /// Unlike OwnOrAmbientBackendOf, this never falls back to the ambient stores: it is null
        /// whenever the service has no own stores.
        /// </summary>
        private ContentBackend? OwnBackendOf(string storeId)
        {
            if (_contentStores == null || string.IsNullOrWhiteSpace(storeId)) return null;
            try { return ContentReads?.Resolve(storeId); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Each face accessor rejects a blank store id and turns resolution failures into null.
        /// </summary>
        private IContentBrowse? BrowseFaceOf(string? storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            try { return OwnOrAmbientBackendOf(storeId)?.Browse; }
            catch (Exception) { return null; }
        }

        private IEditableContent? EditableFaceOf(string? storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            try { return OwnOrAmbientBackendOf(storeId)?.Editable; }
            catch (Exception) { return null; }
        }

        private IContentAccess? AccessFaceOf(string? storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            try { return OwnOrAmbientBackendOf(storeId)?.Access; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds a reference at a stored version. Without an editable face, only version 0 or
        /// below can be expressed, as Current, so a positive version gives null because it cannot
        /// be mapped. With the face, even versions at or below 0 go through
        /// SelectorForPersistedVersion.
        /// </summary>
        private ContentRef? ContractRefOf(string? storeId, Guid itemId, string? locale, int version)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty ||
                string.IsNullOrWhiteSpace(locale) || locale == "*")
                return null;
            var editable = EditableFaceOf(storeId);
            VersionSelector selector;
            if (editable == null)
            {
                if (version > 0)
                    return null;
                selector = VersionSelector.Current;
            }
            else
            {
                try { selector = editable.SelectorForPersistedVersion(version); }
                catch (Exception) { return null; }
            }
            // ContentRef construction can throw as well, and that also becomes null.
            try { return new ContentRef(storeId, itemId, locale!, selector); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Uses the descriptor's own StoreId, Id, LanguageName and Version. A null descriptor gives
        /// null.
        /// </summary>
        private ContentRef? ContractRefOf(ContentItemDescriptor? item)
            => item == null ? null : ContractRefOf(item.StoreId, item.Id, item.LanguageName, item.Version);

        /// <summary>Current-version reference for a complete coordinate supplied by the caller; anything incomplete stays null.</summary>
        private static ContentRef? ItemCoordinateOf(string? storeId, Guid itemId, string? locale)
        {
            // The "*" locale counts as incomplete alongside blank values and Guid.Empty.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty ||
                string.IsNullOrWhiteSpace(locale) || locale == "*")
                return null;
            try { return new ContentRef(storeId, itemId, locale!, VersionSelector.Current); }
            catch (Exception) { return null; }
        }

        /// <summary>Display path through the store's browse face; unavailable state stays unknown.</summary>
        private string? ContractDisplayPath(ContentItemDescriptor? item)
        {
            if (item == null) return null;
            // The possibly null browse face and reference are passed straight to
            // ContentDisplayPaths.Get; only a thrown exception is turned into null here.
            try { return ContentDisplayPaths.Get(BrowseFaceOf(item.StoreId), ContractRefOf(item)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Falls back to the descriptor's stored Path when the contract path is unknown. A null
        /// item gives null.
        /// </summary>
        private string? DisplayPathOf(ContentItemDescriptor? item) => ContractDisplayPath(item) ?? item?.Path;

        /// <summary>Complete children listing; an incomplete or failed listing is unknown.</summary>
        private async Task<IReadOnlyList<ContentStub>?> ContractChildrenOfAsync(ContentItemDescriptor? parent,
            CancellationToken cancellationToken = default)
        {
            // Lists children of the parent's current version, whatever version the descriptor
            // carries. Cancellation is rethrown, while other failures become null.
            if (parent == null) return null;
            var browse = BrowseFaceOf(parent.StoreId);
            var parentRef = ItemCoordinateOf(parent.StoreId, parent.Id, parent.LanguageName);
            if (browse == null || parentRef == null) return null;
            try
            {
                // An authored child-less place is a proven empty listing; only lossy or failed listings are unknown.
                var listed = await ContractBrowseTree.ListedBelowBoundedAsync(browse, parentRef, cancellationToken).ConfigureAwait(false);
                return listed == null || !listed.IsComplete ? null : listed.Rows;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Lists children at the store's default locale with a bound of 10000 rows and no
        /// cancellation token. An unknown default locale makes the coordinate null, so the result
        /// is null.
        /// </summary>
        private async Task<IReadOnlyList<ContentStub>?> ContractChildrenOfAsync(string? storeId, Guid itemId)
        {
            var browse = BrowseFaceOf(storeId);
            var parentRef = ItemCoordinateOf(storeId, itemId, ContractDefaultLocaleOf(storeId));
            if (browse == null || parentRef == null) return null;
            try
            {
                var listed = await ContentListings.ChildrenBoundedAsync(
                    browse, parentRef, 10000).ConfigureAwait(false);
                return listed == null || !listed.IsComplete ? null : listed.Rows;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A blank default locale is normalized to null, so callers build no coordinate from it.
        /// </summary>
        private string? ContractDefaultLocaleOf(string? storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            try
            {
                var locale = OwnOrAmbientBackendOf(storeId)?.DefaultLocale;
                return string.IsNullOrWhiteSpace(locale) ? null : locale;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Case-insensitive sibling name match under a complete children snapshot; unknown stays null.</summary>
        private async Task<bool?> ContractHasChildNamedAsync(ContentItemDescriptor? parent, string name)
        {
            // Example: children "News" and "about" with name "ABOUT" give true. A complete empty
            // listing gives false, and an unknown listing gives null.
            var children = await ContractChildrenOfAsync(parent).ConfigureAwait(false);
            return children == null ? null : children.Any(child =>
                string.Equals(child.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Existence of the current version at the coordinate; unknown stays null.</summary>
        private bool? ContractItemExists(string? storeId, Guid itemId, string? locale)
        {
            var browse = BrowseFaceOf(storeId);
            var reference = ItemCoordinateOf(storeId, itemId, locale);
            if (browse == null || reference == null) return null;
            // A null description means absent (false); a thrown read means unknown (null).
            try { return browse.Describe(reference) != null; }
            catch (Exception) { return null; }
        }

        private string? ContractParentPlaceOf(ContentItemDescriptor? item)
        {
            if (item == null) return null;
            var browse = BrowseFaceOf(item.StoreId);
            var reference = ItemCoordinateOf(item.StoreId, item.Id, item.LanguageName);
            if (browse == null || reference == null) return null;
            // A missing parent, a missing face and a failed read all give null here, so callers
            // cannot tell them apart.
            try { return browse.Parent(reference)?.Place; }
            catch (Exception) { return null; }
        }

        /// <summary>Parent Id and the item's index among its siblings; -1 when absent from a complete listing, null when unknown.</summary>
        private async Task<(Guid? ParentId, int? Position)> ContractParentAndPositionAsync(ContentItemDescriptor? item)
        {
            // Example: siblings [A, B, C] with item B give position 1, and an item missing from
            // that complete list gives -1. Null siblings (an incomplete listing) give position
            // null while the parent id is still returned.
            int? position = null;
            var (parent, siblings) = await ContractListingPlaceOfAsync(item).ConfigureAwait(false);
            if (parent == null) return (null, null);
            if (siblings != null)
            {
                position = -1;
                for (var i = 0; i < siblings.Count; i++)
                    if (siblings[i].Reference.ItemId == item!.Id) { position = i; break; }
            }
            return (parent.Reference.ItemId, position);
        }

        /// <summary>
        /// First tries the direct parent, pairing it with a complete current-version listing of its
        /// children. Without a parent, it searches the store roots for a listing that contains the
        /// item.
        /// </summary>
        private async Task<(ContentStub? Parent, IReadOnlyList<ContentStub>? Siblings)> ContractListingPlaceOfAsync(
            ContentItemDescriptor? item, CancellationToken cancellationToken = default)
        {
            if (item == null) return (null, null);
            var browse = BrowseFaceOf(item.StoreId);
            var reference = ItemCoordinateOf(item.StoreId, item.Id, item.LanguageName);
            if (browse == null || reference == null) return (null, null);
            try
            {
                var parent = browse.Parent(reference);
                if (parent != null)
                {
                    var children = await ContractBrowseTree.ListedBelowBoundedAsync(browse, new ContentRef(parent.Reference.StoreId,
                        parent.Reference.ItemId, parent.Reference.Locale, VersionSelector.Current), cancellationToken).ConfigureAwait(false);
                    return (parent, children is { IsComplete: true } ? children.Rows : null);
                }
                // No parent plus a null or non-empty ancestor list is treated as unknown. Only a
                // proven empty ancestor list lets the search move on to the store roots.
                if (browse.Ancestors(reference) is not { Count: 0 }) return (null, null);
                var roots = await ContentModelDocument.RootsOfAsync(browse, reference.StoreId, cancellationToken)
                    .ConfigureAwait(false);
                // Each root's children are listed at the item's locale with a bound of 10000 rows.
                // The first complete listing that contains the item makes that root the parent. If
                // none does, the result is (null, null).
                foreach (var root in roots ?? Array.Empty<ContentBrowseRoot>())
                {
                    var children = await ContentListings.RootChildrenBoundedAsync(browse,
                        new ContentRef(reference.StoreId, root.Stub.Reference.ItemId, reference.Locale, VersionSelector.Current), 10000, cancellationToken).ConfigureAwait(false);
                    if (children is { IsComplete: true } &&
                        children.Rows.Any(row => row.Reference.ItemId == item.Id)) return (root.Stub, children.Rows);
                }
                return default;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return default; }
        }

        /// <summary>
        /// True when the potential descendant is the ancestor itself or lies beneath it. A missing
        /// browse face, an incomplete reference or a failed read answers false.
        /// </summary>
        private bool IsDescendant(ContentItemDescriptor? potentialDescendant, ContentItemDescriptor? ancestor)
        {
            if (potentialDescendant == null || ancestor == null) return false;
            // A matching id counts as a descendant without any read, whatever the store or locale.
            if (potentialDescendant.Id == ancestor.Id) return true;
            var browse = BrowseFaceOf(potentialDescendant.StoreId);
            var reference = ItemCoordinateOf(potentialDescendant.StoreId, potentialDescendant.Id,
                potentialDescendant.LanguageName);
            if (browse == null || reference == null) return false;
            try
            {
                var ancestors = browse.Ancestors(reference);
                // When the browse face supplies an ancestor list, it answers directly, and the
                // parent walk below runs only as a fallback.
                if (ancestors != null) return ancestors.Any(row => row.Reference.ItemId == ancestor.Id);
                // Without an ancestor listing the walk follows parents and stops at the first
                // repeated item, so a cyclic chain still terminates.
                var visiting = new HashSet<Guid> { potentialDescendant.Id };
                var ascendant = reference;
                // Example: for a chain X -> P -> X, visiting starts with X and adds P; P's parent
                // X then fails Add, so the result is false.
                for (var current = browse.Parent(ascendant); current != null; current = browse.Parent(ascendant))
                {
                    if (current.Reference.ItemId == ancestor.Id) return true;
                    if (!visiting.Add(current.Reference.ItemId)) return false;
                    ascendant = current.Reference;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Edit permission at a concrete stored version; an unavailable access source denies, a moving version is unknown.</summary>
        private bool? ContractMayEdit(ContentItemDescriptor? item, ContentSubject? subject = null)
        {
            // A null item, a missing face or an incomplete coordinate denies with false. Only a
            // moving selector yields null, and a thrown check denies.
            if (item == null) return false;
            var access = AccessFaceOf(item.StoreId);
            var editable = EditableFaceOf(item.StoreId);
            if (access == null || editable == null || item.Id == Guid.Empty ||
                string.IsNullOrWhiteSpace(item.LanguageName) || item.LanguageName == "*")
                return false;
            try
            {
                var selector = editable.SelectorForPersistedVersion(item.Version);
                // Only a concrete stored revision can be checked; a moving read (version <= 0)
                // names no specific revision, so the answer is unknown.
                return selector.IsMoving ? null
                    : access.MayEdit(new ContentRef(item.StoreId, item.Id, item.LanguageName, selector), subject);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Prefers the stored-version reference and falls back to the current-version coordinate
        /// when that cannot be built, for example a positive version without an editable face. The
        /// subject is passed as null.
        /// </summary>
        private bool ContractMayDelete(ContentItemDescriptor? item)
        {
            var access = AccessFaceOf(item?.StoreId);
            var reference = ContractRefOf(item) ?? ItemCoordinateOf(item?.StoreId, item?.Id ?? Guid.Empty, item?.LanguageName);
            if (access == null || reference == null) return false;
            try { return access.MayDelete(reference, null); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Uses the same reference fallback as ContractMayDelete, calling MayCreate with two null
        /// arguments.
        /// </summary>
        private bool ContractMayCreateUnder(ContentItemDescriptor? parent)
        {
            var access = AccessFaceOf(parent?.StoreId);
            var reference = ContractRefOf(parent) ?? ItemCoordinateOf(parent?.StoreId, parent?.Id ?? Guid.Empty, parent?.LanguageName);
            if (access == null || reference == null) return false;
            try { return access.MayCreate(reference, null, null); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Embeds the receipt's guarantee name. It is used whenever that guarantee is not Atomic.
        /// </summary>
        internal static string CreatedGraphTierUnavailableReason(ContentWriteGuarantee guarantee) =>
            "Not undoable: the provider's graph receipt guarantee is '" + guarantee +
            "'; only an atomic receipt authorizes exact graph deletion.";

        /// <summary>
        /// Returns the undo face only when the backend declaration lists UndoCreatedGraph. It reads
        /// _contentStores directly, with no ambient fallback.
        /// </summary>
        private IContentUndo? ResolveCreatedGraphUndo(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId) || _contentStores == null) return null;
            var declaration = _contentStores.GetCapability<IContentBackendDeclaration>(storeId);
            if (declaration == null ||
                !declaration.Capabilities.Supports(ContentOperation.UndoCreatedGraph)) return null;
            return _contentStores.GetCapability<IContentUndo>(storeId);
        }

        /// <summary>
        /// Only copy and create operations can carry a receipt; any other operation answers false.
        /// </summary>
        internal static bool HasCreatedGraphReceipt(EditOperation operation) =>
            (operation is CopyItemsOperation copy ? copy.CreatedGraphReceipt
                : operation is CreateItemOperation create ? create.CreatedGraphReceipt : null) != null;

        internal static ContentCreatedGraphReceipt? CreatedGraphReceiptOf(EditOperation operation) =>
            operation is CopyItemsOperation copy ? copy.CreatedGraphReceipt
                : operation is CreateItemOperation create ? create.CreatedGraphReceipt : null;

        /// <summary>
        /// Authority holds exactly when no reason is produced. That includes operations of other
        /// kinds and creates with neither a receipt nor partial evidence.
        /// </summary>
        internal static bool HasCreatedGraphUndoAuthority(EditOperation operation) =>
            CreatedGraphUndoUnavailableReason(operation) == null;

        internal static string? CreatedGraphUndoUnavailableReason(EditOperation operation)
        {
            // Create has three authority shapes: exact success/no-op, dispatch-uncertain partial
            // evidence, or an ordinary operation that never dispatched and has no graph transition.
            if (operation is CopyItemsOperation copy && copy.SourceCoordinate != null)
            {
                // Partial evidence is checked before the receipt, so a copy carrying both is
                // reported as uncertain.
                if (copy.CreatedGraphPartialEvidence != null) return CreatedGraphUncertainCopyReason;
                var receipt = copy.CreatedGraphReceipt;
                if (receipt == null)
                    return "Not undoable: the provider did not supply an immutable copy-creation identity, " +
                        "so the original copied root cannot be distinguished from a replacement item.";
                if (receipt.Guarantee != ContentWriteGuarantee.Atomic)
                    return CreatedGraphTierUnavailableReason(receipt.Guarantee);
                // Every identity must agree: kind Copy, requested root id equal to the receipt
                // root id, and equal created, destination-parent and source coordinates. A missing
                // coordinate or any mismatch gives the mismatch reason.
                if (receipt.OperationKind != ContentCreatedGraphOperationKind.Copy ||
                    copy.RequestedRootItemId != receipt.RootItemId ||
                    copy.CreatedCoordinate is null ||
                    !copy.CreatedCoordinate.Equals(receipt.Root.CreatedCoordinate) ||
                    copy.TargetParentCoordinate is null ||
                    !receipt.DestinationParent.Equals(copy.TargetParentCoordinate) ||
                    !receipt.Root.SourceCoordinate.Equals(copy.SourceCoordinate))
                    return CreatedGraphIdentityMismatchReason;
                return null;
            }
            // A create is judged only when it carries a receipt or partial evidence. Once evidence
            // is ruled out, the receipt is therefore non-null.
            if (operation is CreateItemOperation create &&
                (create.CreatedGraphReceipt != null || create.CreatedGraphPartialEvidence != null))
            {
                if (create.CreatedGraphPartialEvidence != null)
                    return CreatedGraphUncertainCreateReason;
                var receipt = create.CreatedGraphReceipt!;
                if (receipt.Guarantee != ContentWriteGuarantee.Atomic)
                    return CreatedGraphTierUnavailableReason(receipt.Guarantee);
                // A create receipt must be of kind Branch and match the requested parent
                // coordinate. It also needs a non-empty requested id that equals both the created
                // ItemId and the receipt's root id.
                if (receipt.OperationKind != ContentCreatedGraphOperationKind.Branch ||
                    create.RequestedParentCoordinate is null ||
                    !receipt.DestinationParent.Equals(create.RequestedParentCoordinate) ||
                    create.RequestedItemId == Guid.Empty ||
                    create.ItemId != create.RequestedItemId ||
                    receipt.RootItemId != create.RequestedItemId)
                    return CreatedGraphIdentityMismatchReason;
                return null;
            }
            // A copy without a source coordinate and every other operation reach this point and
            // produce no reason.
            return null;
        }
    }
}
