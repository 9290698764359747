/*
 * Sends each search read for a store down one of three routes and returns the result of that
 * route. RouteOf picks the route on every call: host-wide static readers, the store's own
 * registered capabilities when the store is a projection, or nothing. On the projection route each
 * method builds a ContentRef from the item id, a locale and a version selector, then asks the
 * registration's browse, type or media capability. It catches failures on that route and turns
 * them into null, false or an empty default, so a missing or broken projection looks like absent
 * content. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Providers;

namespace Ixrovik.Search
{
    /// <summary>
    /// Store-scoped live reads for host search: one route per store for
    /// everything the search provider reads.
    ///
    /// A store that is not a projection reaches the host's readers. A
    /// store that declares itself a projection is asked of itself, through
    /// the browse, type and media capabilities of its registration. A
    /// store with no registration, or a projection whose backend does not
    /// resolve, reads nothing. The registry instance, built without a
    /// registration lookup, routes every store to the host.
    /// </summary>
    public sealed class SearchStoreReads
    {
        /// <summary>
        /// Outcome of RouteOf: Host delegates to the static host readers, View reads through a
        /// projection's ViewFaces, and None makes every public method return null or false.
        /// </summary>
        private enum Route { Host, View, None }

        /// <summary>
        /// Holds one projection store's resolved backend and the capabilities taken from its
        /// registration for a single call. Browse, Types and Media may each be null when the
        /// registration lacks that capability, so every View branch checks the one it uses.
        /// </summary>
        private sealed class ViewFaces
        {
            public ViewFaces(ContentBackend backend, IContentBrowse browse, IContentTypes types, IContentMedia media)
            {
                Backend = backend;
                Browse = browse;
                Types = types;
                Media = media;
            }

            public ContentBackend Backend { get; }
            public IContentBrowse Browse { get; }
            public IContentTypes Types { get; }
            public IContentMedia Media { get; }
        }

        /// <summary>
        /// Built with a null registration lookup, which makes RouteOf return Host before it looks
        /// at anything else, so even a blank store id goes to the host readers.
        /// </summary>
        public static SearchStoreReads Registry { get; } = new SearchStoreReads(null, null, null);

        /// <summary>
        /// Null only on Registry; its null-ness is the switch RouteOf tests first.
        /// </summary>
        private readonly Func<string, ContentStoreRegistration> _findRegistration;
        /// <summary>
        /// Decides whether a found registration is read through its own capabilities (View) or
        /// through the host readers (Host).
        /// </summary>
        private readonly Func<ContentStoreRegistration, bool> _isProjection;
        /// <summary>
        /// Resolves a projection store id to its ContentBackend, which supplies the default locale,
        /// versioning and persisted-version mapping on the View route.
        /// </summary>
        private readonly IContentStores _spelling;

        private SearchStoreReads(
            Func<string, ContentStoreRegistration> findRegistration,
            Func<ContentStoreRegistration, bool> isProjection,
            IContentStores spelling)
        {
            _findRegistration = findRegistration;
            _isProjection = isProjection;
            _spelling = spelling;
        }

        /// <summary>
        /// The only way to build a routing instance other than Registry; it rejects any null
        /// argument, so an instance it makes always consults registrations.
        /// </summary>
        public static SearchStoreReads OverView(
            Func<string, ContentStoreRegistration> findRegistration,
            Func<ContentStoreRegistration, bool> isProjection,
            IContentStores spelling)
        {
            return new SearchStoreReads(
                findRegistration ?? throw new ArgumentNullException(nameof(findRegistration)),
                isProjection ?? throw new ArgumentNullException(nameof(isProjection)),
                spelling ?? throw new ArgumentNullException(nameof(spelling)));
        }

        /// <summary>
        /// Hands BrowseOf to the shared prefetch as a per-store lookup, so each referenced store is
        /// prefetched through the same route that later reads it.
        /// </summary>
        public Task PrefetchAsync(IEnumerable<ContentRef>? references, CancellationToken cancellationToken = default)
        {
            return ContentPrefetch.PrefetchAsync(BrowseOf, references, cancellationToken);
        }

        /// <summary>
        /// Gives the browse capability for a store: the host's resolved backend browse, the
        /// projection's own browse, or null. A failure while resolving on the host is caught so
        /// that one bad store does not stop a prefetch across many.
        /// </summary>
        private IContentBrowse? BrowseOf(string storeId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    try { return ContractRowReads.Stores?.Resolve(storeId)?.Browse; }
                    catch (Exception) { return null; }
                case Route.View:
                    return faces!.Browse;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a ContractRow for an item at its current version in one locale, pairing the
        /// described stub with its persisted version number.
        /// </summary>
        public ContractRow? Describe(string storeId, Guid itemId, string? locale)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractRowReads.Describe(storeId, itemId, locale);
                case Route.None:
                    return null;
                default:
                    // An empty item id or a projection without browse cannot be described.
                    if (itemId == Guid.Empty || faces!.Browse == null) return null;
                    // A blank locale falls back to the backend default; for example a null locale
                    // with default "en" reads "en". The wildcard "*" is rejected, because a row
                    // names exactly one locale.
                    var l = string.IsNullOrWhiteSpace(locale) ? faces.Backend.DefaultLocale : locale;
                    if (string.IsNullOrWhiteSpace(l) || l == "*") return null;
                    try
                    {
                        var found = faces.Browse.Describe(new ContentRef(storeId, itemId, l, VersionSelector.Current));
                        // The persisted version comes from the version in the reference that the
                        // browse returned, not from the Current selector that was sent.
                        return found == null ? null : new ContractRow(found, faces.Backend.Editable.PersistedVersionOf(found.Reference.Version));
                    }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Resolves a path to a content reference in an explicit locale; unlike Describe, the View
        /// route does not fall back to the default locale.
        /// </summary>
        public ContentRef? ResolvePlace(string storeId, string? path, string? locale)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.ResolvePlace(storeId, path, locale);
                case Route.None:
                    return null;
                default:
                    if (faces!.Browse == null || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale)) return null;
                    try { return faces.Browse.Resolve(storeId, path, locale); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Same as ResolvePlace, but the locale always comes from the store: the host reader is
        /// called without one, and the View route uses the backend's default locale.
        /// </summary>
        public ContentRef? ResolvePlaceAtStoreDefault(string storeId, string? path)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.ResolvePlace(storeId, path);
                case Route.None:
                    return null;
                default:
                    var locale = faces!.Backend.DefaultLocale;
                    if (faces.Browse == null || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale)) return null;
                    try { return faces.Browse.Resolve(storeId, path, locale); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Describes an item at the current version in the store's default locale; DefaultReference
        /// returns null when browse, the item id or the default locale is missing.
        /// </summary>
        public ContentStub? DescribeAtStoreDefault(string storeId, Guid itemId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.Describe(storeId, itemId, null);
                case Route.None:
                    return null;
                default:
                {
                    var reference = DefaultReference(storeId, itemId, faces!);
                    if (reference == null) return null;
                    // DefaultReference only returns a reference when Browse is non-null, which is
                    // why the null-forgiving access is reached only with a browse present.
                    try { return faces!.Browse!.Describe(reference); }
                    catch (Exception) { return null; }
                }
            }
        }

        /// <summary>
        /// Lists the ids of an item's direct children. Both routes pass the same bound of 10,000
        /// rows, so a larger child set is cut to that bound on either route.
        /// </summary>
        public async Task<IReadOnlyList<Guid>?> ChildIdsOfAsync(string storeId, Guid itemId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return (await ContractBrowseTree.ChildIdsOfAsync(storeId, itemId, 10_000).ConfigureAwait(false))?.Rows;
                case Route.None:
                    return null;
                default:
                {
                    var reference = DefaultReference(storeId, itemId, faces!);
                    if (reference == null) return null;
                    ContentListingRead<ContentStub>? listing;
                    try { listing = await faces!.Browse!.ChildrenBoundedAsync(reference, 10_000).ConfigureAwait(false); }
                    catch (Exception) { return null; }
                    // A null listing means no answer, which is different from an empty list of
                    // children.
                    if (listing == null) return null;
                    var ids = new List<Guid>(listing.Rows.Count);
                    // Only the item ids are kept; stubs are copied in listing order.
                    foreach (var stub in listing.Rows) ids.Add(stub.Reference.ItemId);
                    return ids;
                }
            }
        }

        /// <summary>
        /// Gets the browse roots of a store; the View route requires a default locale even though
        /// it is not passed on, and an empty default locale yields null instead of roots.
        /// </summary>
        public async Task<IReadOnlyList<ContentBrowseRoot>?> RootsOfAsync(string storeId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return await ContractBrowseTree.RootsOfAsync(storeId).ConfigureAwait(false);
                case Route.None:
                    return null;
                default:
                    if (faces!.Browse == null || string.IsNullOrWhiteSpace(faces.Backend.DefaultLocale)) return null;
                    try { return await ContentModelDocument.RootsOfAsync(faces.Browse, storeId).ConfigureAwait(false); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Turns a search listing row into a ContractRow without reading the item, filling gaps
        /// from the row itself. It needs a concrete locale; "*", blank, a null row or an empty id
        /// give null.
        /// </summary>
        public ContractRow? RowFromListing(string storeId, ContentQueryRow? row, string? locale)
        {
            if (row == null || row.Id == Guid.Empty || string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(locale) || locale == "*") return null;

            ContentBackend? backend;
            ViewFaces? faces;
            // Only a projection supplies its own backend; the Host route (the default case)
            // resolves the backend from the host's store table, and a resolve failure is treated
            // as no backend.
            switch (RouteOf(storeId, out faces))
            {
                case Route.View:
                    backend = faces!.Backend;
                    break;
                case Route.None:
                    return null;
                default:
                    try { backend = ContractBrowseTree.Stores?.Resolve(storeId); }
                    catch (Exception) { backend = null; }
                    break;
            }
            if (backend == null) return null;

            // Unversioned backends get the Unversioned selector; all others get Current.
            var selector = backend.Versioning == ContentVersioning.Unversioned ? VersionSelector.Unversioned : VersionSelector.Current;
            // Fallbacks chain: a blank type id becomes "unknown", a blank type name then takes the
            // type id, so a row with neither shows "unknown" for both.
            var contentTypeId = string.IsNullOrWhiteSpace(row.ContentTypeId) ? "unknown" : row.ContentTypeId;
            var contentTypeName = string.IsNullOrWhiteSpace(row.ContentTypeName) ? contentTypeId : row.ContentTypeName;
            // A nameless row shows its id in hyphenated "D" form, so the stub always has a display
            // name.
            var name = string.IsNullOrWhiteSpace(row.Name) ? row.Id.ToString("D") : row.Name;
            var persistedVersion = 0;
            // A moving selector has no fixed persisted version, so 0 is stored without asking the
            // backend; a backend failure also leaves 0.
            try { persistedVersion = selector.IsMoving ? 0 : backend.Editable.PersistedVersionOf(selector); }
            catch (Exception) { persistedVersion = 0; }

            // The name is used for both name arguments, and children are marked Unknown because a
            // listing row does not say whether the item has children.
            var stub = new ContentStub(
                new ContentRef(storeId, row.Id, locale, selector),
                name,
                name,
                new ContentSchemaSummary(contentTypeId, contentTypeName),
                ContentHasChildren.Unknown,
                row.Path);

            return new ContractRow(stub, persistedVersion);
        }

        /// <summary>
        /// True when the store can only list children of one item, which tells the caller to walk
        /// the tree in pages instead of querying the whole store.
        /// </summary>
        public bool ListsInPages(string storeId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.ListsInPages(storeId);
                case Route.None:
                    return false;
                default:
                    // The registration's declaration answers; without one, or
                    // when it cannot be read, the view's own backend answers.
                    try
                    {
                        // The registration is looked up again here because the declaration
                        // capability is not held in ViewFaces.
                        var declaration = _findRegistration(storeId)?.GetCapability<IContentBackendDeclaration>();
                        var reach = declaration?.ListingReach ?? faces!.Backend.ListingReach;
                        return reach == ContentListingReach.ChildrenOnly;
                    }
                    catch (ObjectDisposedException) { throw; }
                    catch (Exception) { return faces!.Backend.ListingReach == ContentListingReach.ChildrenOnly; }
            }
        }

        /// <summary>
        /// Tests whether an item is the root itself or lies below it in the tree.
        /// </summary>
        public bool IsAtOrBelow(string storeId, Guid itemId, Guid rootId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.IsAtOrBelow(storeId, itemId, rootId);
                case Route.None:
                    return false;
                default:
                {
                    if (itemId == Guid.Empty || rootId == Guid.Empty) return false;
                    // Equal ids answer true without a lookup, so an item that cannot be described
                    // still counts as at its own root.
                    if (itemId == rootId) return true;
                    var reference = DefaultReference(storeId, itemId, faces!);
                    if (reference == null) return false;
                    IReadOnlyList<ContentStub>? ancestors;
                    // Ancestors are read at the current version in the default locale; the item is
                    // below the root when any returned ancestor has the root's id, whatever its
                    // depth.
                    try { ancestors = faces!.Browse!.Ancestors(reference); }
                    catch (Exception) { return false; }
                    if (ancestors == null) return false;
                    foreach (var ancestor in ancestors)
                        if (ancestor != null && ancestor.Reference.ItemId == rootId) return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps a store-native type id to the store's type key; an empty id or a projection without
        /// a types capability gives null.
        /// </summary>
        public string? TypeKeyOf(string storeId, Guid nativeTypeId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractTypes.KeyOf(storeId, nativeTypeId);
                case Route.None:
                    return null;
                default:
                    if (nativeTypeId == Guid.Empty || faces!.Types == null) return null;
                    try { return faces.Types.TypeKeyOf(storeId, nativeTypeId); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// True when the type key equals the key of the base type, compared ordinally, or when the
        /// types capability reports that it descends from that key.
        /// </summary>
        public bool IsOrInherits(string storeId, string? typeKey, Guid baseTypeId)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractTypes.IsOrInherits(storeId, typeKey, baseTypeId);
                case Route.None:
                    return false;
                default:
                    if (string.IsNullOrEmpty(typeKey) || baseTypeId == Guid.Empty || faces!.Types == null) return false;
                    try
                    {
                        // The base type id is first turned into a key; a base that has no key
                        // means the type cannot match.
                        var baseKey = faces.Types.TypeKeyOf(storeId, baseTypeId);
                        if (baseKey == null) return false;
                        return string.Equals(typeKey, baseKey, StringComparison.Ordinal)
                            || faces.Types.DescendsFrom(storeId, typeKey, baseKey);
                    }
                    catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Reads one field's canonical value for an item at a given persisted version, where a
        /// version below 1 means the current one.
        /// </summary>
        public string? FieldValueOf(string storeId, Guid itemId, string? locale, int persistedVersion, string? fieldName)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.FieldValueOf(storeId, itemId, locale, persistedVersion, fieldName);
                case Route.None:
                    return null;
                default:
                    if (string.IsNullOrWhiteSpace(fieldName) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || faces!.Browse == null) return null;
                    try
                    {
                        var selector = persistedVersion < 1 ? VersionSelector.Current : faces.Backend.Editable.SelectorForPersistedVersion(persistedVersion);
                        var value = faces.Browse.FieldValueOf(new ContentRef(storeId, itemId, locale, selector), fieldName);
                        // A missing field gives null, while a field present with no canonical
                        // value gives an empty string, so callers can tell the two apart.
                        return value == null ? null : (value.CanonicalValue ?? string.Empty);
                    }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Gets presentation data for an item at the current version, in the given locale or the
        /// backend default when the locale is blank.
        /// </summary>
        public ContentPresentation? PresentationOf(string storeId, Guid itemId, string? locale)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.PresentationOf(storeId, itemId, locale);
                case Route.None:
                    return null;
                default:
                {
                    var reference = LocaleReference(storeId, itemId, locale, faces!);
                    if (reference == null) return null;
                    try { return faces!.Browse!.PresentationOf(reference); }
                    catch (Exception) { return null; }
                }
            }
        }

        /// <summary>
        /// Describes an item at the current version in the requested locale, falling back to the
        /// default locale like PresentationOf.
        /// </summary>
        public ContentStub? DescribeIn(string storeId, Guid itemId, string? locale)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.Describe(storeId, itemId, locale);
                case Route.None:
                    return null;
                default:
                {
                    var reference = LocaleReference(storeId, itemId, locale, faces!);
                    if (reference == null) return null;
                    try { return faces!.Browse!.Describe(reference); }
                    catch (Exception) { return null; }
                }
            }
        }

        /// <summary>
        /// Gets the stored index fields of an item at a persisted version; the View route passes
        /// its browse and types capabilities to the same builder the host uses, and the types
        /// capability may be null here.
        /// </summary>
        public IReadOnlyList<IndexableField>? StoredFieldsOf(string storeId, Guid itemId, string? locale, int persistedVersion)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.StoredFieldsOf(storeId, itemId, locale, persistedVersion);
                case Route.None:
                    return null;
                default:
                    if (faces!.Browse == null) return null;
                    var reference = RowReference(storeId, itemId, locale, persistedVersion, faces);
                    // RowReference gives null when the locale is blank, the id is empty or the
                    // version cannot be mapped, and then no fields are built.
                    return reference == null ? null : ContractSearchReads.StoredFieldsFrom(faces.Browse, faces.Types, reference);
            }
        }

        /// <summary>
        /// Gets presentation data at a specific persisted version; unlike PresentationOf, the
        /// locale must be given explicitly.
        /// </summary>
        public ContentPresentation? PresentationAt(string storeId, Guid itemId, string? locale, int persistedVersion)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.PresentationOf(storeId, itemId, locale, persistedVersion);
                case Route.None:
                    return null;
                default:
                {
                    if (faces!.Browse == null) return null;
                    var reference = RowReference(storeId, itemId, locale, persistedVersion, faces);
                    if (reference == null) return null;
                    try { return faces.Browse.PresentationOf(reference); }
                    catch (Exception) { return null; }
                }
            }
        }

        /// <summary>
        /// Describes an item at a specific persisted version in an explicit locale, with the same
        /// reference rules as PresentationAt.
        /// </summary>
        public ContentStub? DescribeAt(string storeId, Guid itemId, string? locale, int persistedVersion)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.DescribeAt(storeId, itemId, locale, persistedVersion);
                case Route.None:
                    return null;
                default:
                {
                    if (faces!.Browse == null) return null;
                    var reference = RowReference(storeId, itemId, locale, persistedVersion, faces);
                    if (reference == null) return null;
                    try { return faces.Browse.Describe(reference); }
                    catch (Exception) { return null; }
                }
            }
        }

        /// <summary>
        /// Tests a store-native type id against a well-known role by first converting it to a type
        /// key; an id with no key is never well known.
        /// </summary>
        public bool IsWellKnown(string storeId, Guid nativeTypeId, ContentWellKnownType role)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractTypes.IsWellKnown(storeId, nativeTypeId, role);
                case Route.None:
                    return false;
                default:
                    if (nativeTypeId == Guid.Empty || faces!.Types == null) return false;
                    try
                    {
                        var typeKey = faces.Types.TypeKeyOf(storeId, nativeTypeId);
                        return typeKey != null && faces.Types.IsOfWellKnownType(storeId, typeKey, role);
                    }
                    catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Overload for a caller that already holds the type key, so no id lookup is needed.
        /// </summary>
        public bool IsWellKnown(string storeId, string? typeKey, ContentWellKnownType role)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractTypes.IsWellKnown(storeId, typeKey, role);
                case Route.None:
                    return false;
                default:
                    if (string.IsNullOrEmpty(typeKey) || faces!.Types == null) return false;
                    try { return faces.Types.IsOfWellKnownType(storeId, typeKey, role); }
                    catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Names the field that plays the given role in a type, or null when the type, its
        /// description or the role's field is absent.
        /// </summary>
        public string? FieldPlaying(string storeId, string? typeKey, ContentFieldRole role)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractSearchReads.FieldPlaying(storeId, typeKey, role);
                case Route.None:
                    return null;
                default:
                    if (string.IsNullOrEmpty(typeKey) || faces!.Types == null) return null;
                    try { return faces.Types.DescribeType(storeId, typeKey)?.FieldPlaying(role)?.Name; }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Builds a current-version reference in the requested locale, or the default locale when
        /// none is given. The store must have a default locale even when a locale is passed, and
        /// the wildcard "*" is not rejected here.
        /// </summary>
        private static ContentRef? LocaleReference(string storeId, Guid itemId, string? locale, ViewFaces faces)
        {
            var defaultLocale = faces.Backend.DefaultLocale;
            if (faces.Browse == null || itemId == Guid.Empty || string.IsNullOrWhiteSpace(defaultLocale)) return null;
            var selected = string.IsNullOrWhiteSpace(locale) ? defaultLocale : locale!;
            return new ContentRef(storeId, itemId, selected, VersionSelector.Current);
        }

        /// <summary>
        /// Builds a reference for a search row: explicit locale required, and a persisted version
        /// below 1 (for example 0 or -1) selects Current, while 3 asks the backend for the selector
        /// of version 3.
        /// </summary>
        private static ContentRef? RowReference(string storeId, Guid itemId, string? locale, int persistedVersion, ViewFaces faces)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale)) return null;
            VersionSelector selector;
            if (persistedVersion < 1) selector = VersionSelector.Current;
            else
            {
                // A version the backend cannot map gives no reference, so the caller returns null
                // instead of reading some other version.
                try { selector = faces.Backend.Editable.SelectorForPersistedVersion(persistedVersion); }
                catch (Exception) { return null; }
            }
            return new ContentRef(storeId, itemId, locale!, selector);
        }

        /// <summary>
        /// The order of checks decides the route: no lookup (Registry) gives Host; a blank id gives
        /// None; an unregistered id gives None; a registration that is not a projection gives Host;
        /// a projection whose backend fails or is null gives None. Only after all of these does it
        /// fill faces and return View.
        /// </summary>
        private Route RouteOf(string storeId, out ViewFaces? faces)
        {
            faces = null;
            if (_findRegistration == null) return Route.Host;
            if (string.IsNullOrWhiteSpace(storeId)) return Route.None;
            var registration = _findRegistration(storeId);
            if (registration == null) return Route.None;
            if (!_isProjection(registration)) return Route.Host;
            ContentBackend? backend;
            try { backend = _spelling.Resolve(storeId); }
            catch (Exception) { return Route.None; }
            if (backend == null) return Route.None;
            // Faces is only set on the View path, which is why View branches use the
            // null-forgiving operator on it and other branches ignore it.
            faces = new ViewFaces(
                backend,
                registration.GetCapability<IContentBrowse>(),
                registration.GetCapability<IContentTypes>(),
                registration.GetCapability<IContentMedia>());
            return Route.View;
        }

        /// <summary>
        /// Like LocaleReference but always in the default locale, for reads that take no locale
        /// argument.
        /// </summary>
        private static ContentRef? DefaultReference(string storeId, Guid itemId, ViewFaces faces)
        {
            var defaultLocale = faces.Backend.DefaultLocale;
            if (faces.Browse == null || itemId == Guid.Empty || string.IsNullOrWhiteSpace(defaultLocale)) return null;
            return new ContentRef(storeId, itemId, defaultLocale, VersionSelector.Current);
        }

        /// <summary>
        /// Gets media facts for a reference, routed by the reference's own store id; a projection
        /// without a media capability gives null.
        /// </summary>
        public ContentMediaFacts? MediaFactsOf(ContentRef? reference)
        {
            if (reference == null) return null;
            ViewFaces? faces;
            switch (RouteOf(reference.StoreId, out faces))
            {
                case Route.Host:
                    return ContractMediaReads.FactsOf(reference);
                case Route.None:
                    return null;
                default:
                    if (faces!.Media == null) return null;
                    try { return faces.Media.FactsOf(reference); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Builds a preview address for media; on the View route a null options argument is
        /// replaced by the default options before the call.
        /// </summary>
        public string? PreviewAddressOf(ContentRef? reference, ContentMediaPreviewOptions? options)
        {
            if (reference == null) return null;
            ViewFaces? faces;
            switch (RouteOf(reference.StoreId, out faces))
            {
                case Route.Host:
                    return ContractMediaReads.PreviewAddressOf(reference, options);
                case Route.None:
                    return null;
                default:
                    if (faces!.Media == null) return null;
                    try { return faces.Media.PreviewAddressOf(reference, options ?? ContentMediaPreviewOptions.Default); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Builds the reference a media read should use for a search row; on the View route this is
        /// RowReference, gated on the browse capability.
        /// </summary>
        public ContentRef? MediaReferenceFor(string storeId, Guid itemId, string? locale, int persistedVersion)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractPublishReads.ReferenceFor(storeId, itemId, locale, persistedVersion);
                case Route.None:
                    return null;
                default:
                    return faces!.Browse == null ? null : RowReference(storeId, itemId, locale, persistedVersion, faces);
            }
        }

        /// <summary>
        /// Maps a stub's version to its persisted number; a moving version has none, so the View
        /// route returns null for it.
        /// </summary>
        public int? PersistedVersionOf(ContentStub? stub)
        {
            if (stub == null) return null;
            ViewFaces? faces;
            switch (RouteOf(stub.Reference.StoreId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.PersistedVersionOf(stub);
                case Route.None:
                    return null;
                default:
                    if (stub.Reference.Version.IsMoving) return null;
                    try { return faces!.Backend.Editable.PersistedVersionOf(stub.Reference.Version); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Builds a reference at a version number; a version above 0 is mapped by the backend, and
        /// 0 or below means Current. A blank locale falls back to the default, and "*" is rejected.
        /// </summary>
        public ContentRef? CoordinateAt(string storeId, Guid itemId, string? locale, int version)
        {
            ViewFaces? faces;
            switch (RouteOf(storeId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.CoordinateAt(storeId, itemId, locale, version);
                case Route.None:
                    return null;
                default:
                    if (itemId == Guid.Empty || faces!.Browse == null) return null;
                    var l = string.IsNullOrWhiteSpace(locale) ? faces.Backend.DefaultLocale : locale;
                    if (string.IsNullOrWhiteSpace(l) || l == "*") return null;
                    try
                    {
                        var v = version > 0 ? faces.Backend.Editable.SelectorForPersistedVersion(version) : VersionSelector.Current;
                        return new ContentRef(storeId, itemId, l, v);
                    }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Describes exactly the given reference, without changing its locale or version.
        /// </summary>
        public ContentStub? DescribeAt(ContentRef? reference)
        {
            if (reference == null) return null;
            ViewFaces? faces;
            switch (RouteOf(reference.StoreId, out faces))
            {
                case Route.Host:
                    return ContractBrowseTree.DescribeAt(reference);
                case Route.None:
                    return null;
                default:
                    if (faces!.Browse == null) return null;
                    try { return faces.Browse.Describe(reference); }
                    catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Reads the fields of a reference as chosen by the listing; a null reference or listing
        /// gives null before any routing.
        /// </summary>
        public IReadOnlyList<FieldValue>? FieldsOf(ContentRef? reference, ContentFieldListing? listing)
        {
            if (reference == null || listing == null) return null;
            ViewFaces? faces;
            switch (RouteOf(reference.StoreId, out faces))
            {
                case Route.Host:
                    return ContractStructureReads.FieldsOf(reference, listing);
                case Route.None:
                    return null;
                default:
                    if (faces!.Browse == null) return null;
                    try { return faces.Browse.FieldsOf(reference, listing); }
                    catch (Exception) { return null; }
            }
        }
    }
}
