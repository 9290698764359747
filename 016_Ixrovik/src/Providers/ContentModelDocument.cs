/*
 * Builds a dictionary-shaped model of content stores: each store's identity, write flags,
 * capability map, default locale, versioning, media and child-order facts, plus one flat list of
 * browse roots. The public BuildAsync overloads all end in Document. The catalog overload converts
 * to registrations, the registrations overload feeds the private BuildAsync, and the
 * IContentStores overload reads each store through ReadStore. Roots come per store from
 * RootsOfAsync, which gives null unless the bounded listing is complete, and Project turns them
 * into wire dictionaries. Repeated store ids raise ArgumentException, and a root owned by another
 * store raises InvalidOperationException.
 */
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Providers;

public static class ContentModelDocument
{
    /// <summary>
    /// Bound handed to ContentListings.RootsBoundedAsync; if the listing is not complete within it,
    /// the store contributes no roots at all.
    /// </summary>
    private const int RootCap = 1000;

    /// <summary>
    /// Looks up each listed store's registration by id, drops ids that Find returns null for, and
    /// hands the resulting array to the registrations overload.
    /// </summary>
    public static Task<IDictionary<string, object>> BuildAsync(
        IContentStoreRegistry catalog,
        Guid? settingsItemId = null,
        CancellationToken cancellationToken = default)
    {
        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        return BuildAsync(
            catalog.Stores
                .Select(store => catalog.Find(store.Id))
                .Where(registration => registration != null)
                .Cast<ContentStoreRegistration>()
                .ToArray(),
            settingsItemId,
            cancellationToken);
    }

    /// <summary>
    /// Supplies the per-registration root loader: the registration's IContentBrowse capability, the
    /// bounded listing, then Project; a missing browse capability yields no roots for that store.
    /// </summary>
    public static Task<IDictionary<string, object>> BuildAsync(
        IReadOnlyList<ContentStoreRegistration> registrations,
        Guid? settingsItemId = null,
        CancellationToken cancellationToken = default)
    {
        return BuildAsync(
            registrations,
            settingsItemId,
            async registration =>
            {
                var storeId = registration.Store.Id;
                var roots = await RootsOfAsync(
                    registration.GetCapability<IContentBrowse>(),
                    registration.Store.Id,
                    cancellationToken).ConfigureAwait(false);
                return Project(storeId, roots);
            });
    }

    /// <summary>
    /// Works against live stores in listing order, skipping null entries and stores ReadStore
    /// cannot resolve; facts are recorded before that store's roots are awaited, one store at a
    /// time.
    /// </summary>
    public static async Task<IDictionary<string, object>> BuildAsync(
        IContentStores stores,
        Guid? settingsItemId = null,
        CancellationToken cancellationToken = default)
    {
        if (stores == null)
        {
            throw new ArgumentNullException(nameof(stores));
        }

        var facts = new List<StoreFacts>();
        var roots = new List<IDictionary<string, object>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Copies the store list before the loop starts awaiting, so the loop walks a fixed set.
        foreach (var store in stores.Stores.ToArray())
        {
            if (store == null)
            {
                continue;
            }

            var current = ReadStore(stores, store.Id);
            if (current == null)
            {
                continue;
            }

            // Uses the id ReadStore confirmed, compared ordinally; a second occurrence aborts the
            // whole build instead of being skipped.
            if (!seen.Add(current.Store.Id))
            {
                throw new ArgumentException(
                    "A content model view cannot contain the same exact store twice.",
                    nameof(stores));
            }

            facts.Add(current);
            roots.AddRange(Project(
                current.Store.Id,
                await RootsOfAsync(current.Backend?.Browse, current.Store.Id, cancellationToken)
                    .ConfigureAwait(false)));
        }

        return Document(facts, settingsItemId, roots);
    }

    /// <summary>
    /// Makes up to three tries to read a consistent view of one store: name lookup, operation
    /// capabilities, then backend. Gives null if the store is gone or reported under another id, if
    /// CapabilitiesOf throws KeyNotFoundException, or if neither source yields capabilities. A try
    /// counts as consistent when StoreNamed still returns the same instance afterwards; after three
    /// mismatches the last entry built is returned anyway.
    /// </summary>
    private static StoreFacts ReadStore(IContentStores stores, string storeId)
    {
        StoreFacts entry = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var store = stores.StoreNamed(storeId);
            // The ordinal comparison means a store reported under an id differing even only by
            // case is treated as absent.
            if (store == null || !string.Equals(store.Id, storeId, StringComparison.Ordinal))
            {
                return null;
            }

            StoreOperationCapabilities operations;
            try
            {
                operations = stores.CapabilitiesOf(storeId);
            }
            catch (KeyNotFoundException)
            {
                return null;
            }

            var backend = stores.Resolve(storeId);

            // Capabilities prefer the operation declaration and fall back to the backend's own;
            // the operations argument below uses the same preference.
            ContentCapabilitySet capabilities = operations?.Capabilities;
            if (capabilities == null)
            {
                capabilities = backend?.Capabilities.Capabilities;
            }
            if (capabilities == null)
            {
                return null;
            }

            entry = new StoreFacts(
                store,
                capabilities,
                DefaultLocaleOf(backend),
                VersionedOf(backend),
                backend,
                operations != null ? operations : backend?.Capabilities,
                backend?.Media,
                ChildOrderOf(backend));
            // If StoreNamed now returns a different instance, the facts just read may mix two
            // states of the store, so the loop tries again.
            if (ReferenceEquals(store, stores.StoreNamed(storeId)))
            {
                return entry;
            }
        }

        return entry;
    }

    /// <summary>
    /// Projects roots for every listed store without collecting facts; the result has no default
    /// store and no duplicate check, and a store whose backend resolves to null adds nothing.
    /// </summary>
    public static async Task<IReadOnlyList<IDictionary<string, object>>> RootsAsync(
        IContentStores stores,
        CancellationToken cancellationToken = default)
    {
        if (stores == null)
        {
            throw new ArgumentNullException(nameof(stores));
        }

        var projected = new List<IDictionary<string, object>>();
        foreach (var store in stores.Stores.ToArray())
        {
            projected.AddRange(Project(
                store.Id,
                await RootsOfAsync(stores.Resolve(store.Id)?.Browse, store.Id, cancellationToken)
                    .ConfigureAwait(false)));
        }

        return projected;
    }

    /// <summary>
    /// Returns null rather than an empty list when browse is null, the listing is null, or it is
    /// not complete. Project turns that null into no rows, so a store with an incomplete listing
    /// still appears under "stores" but contributes nothing to "roots".
    /// </summary>
    public static async Task<IReadOnlyList<ContentBrowseRoot>> RootsOfAsync(
        IContentBrowse browse,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        if (browse == null)
        {
            return null;
        }

        var roots = await ContentListings.RootsBoundedAsync(browse, storeId, RootCap, cancellationToken)
            .ConfigureAwait(false);
        return roots == null || !roots.IsComplete ? null : roots.Rows;
    }

    /// <summary>
    /// Lets the caller supply each store's roots by id; the results still pass through Project, so
    /// the ownership check applies, and ToArray runs the loader once per store during this call.
    /// </summary>
    public static IReadOnlyList<IDictionary<string, object>> Roots(
        IContentStores stores,
        Func<string, IReadOnlyList<ContentBrowseRoot>> rootsOf)
    {
        if (stores == null)
        {
            throw new ArgumentNullException(nameof(stores));
        }

        if (rootsOf == null)
        {
            throw new ArgumentNullException(nameof(rootsOf));
        }

        return stores.Stores.SelectMany(store => Project(store.Id, rootsOf(store.Id))).ToArray();
    }

    /// <summary>
    /// Null list gives no rows, null entries are skipped, and roots whose kind has no wire name are
    /// dropped. For example, a Templates root with a null Place becomes kind "types" with path "".
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> Project(
        string storeId,
        IReadOnlyList<ContentBrowseRoot> roots)
    {
        if (roots == null)
        {
            return Array.Empty<IDictionary<string, object>>();
        }

        var projected = new List<IDictionary<string, object>>(roots.Count);
        foreach (var root in roots)
        {
            if (root == null)
            {
                continue;
            }

            // The ownership check runs before the kind filter, so even a root that would be
            // dropped for its kind fails the build if it belongs to another store.
            if (!string.Equals(storeId, root.Reference.StoreId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("A root source returned a root owned by another store.");
            }

            var kind = WireKindOf(root.Kind);
            if (kind == null)
            {
                continue;
            }

            projected.Add(new Dictionary<string, object>
            {
                ["storeId"] = storeId,
                ["id"] = root.Reference.ItemId.ToString("D"),
                ["name"] = root.Stub.DisplayName,
                ["path"] = root.Stub.Place ?? string.Empty,
                ["kind"] = kind,
                ["browseShape"] = root.BrowseShape == ContentBrowseRootShape.Collections
                    ? "collections"
                    : "hierarchy",
                ["queryable"] = root.CanQuery
            });
        }

        return projected;
    }

    /// <summary>
    /// Templates is sent as "types"; any other unlisted kind maps to null and Project drops the
    /// root.
    /// </summary>
    private static string WireKindOf(ContentBrowseRootKind kind) => kind switch
    {
        ContentBrowseRootKind.Content => "content",
        ContentBrowseRootKind.Media => "media",
        ContentBrowseRootKind.Templates => "types",
        _ => null
    };

    /// <summary>
    /// Extra entries added to each store's capability map; every test treats a null operation
    /// declaration as unsupported.
    /// </summary>
    private static readonly (string Name, Func<StoreOperationCapabilities, bool> Supports)[] CommandFacts =
    {
        ("unpublish", operations => operations?.Supports(ContentOperation.Unpublish) == true),
        ("schedulePublication", operations => operations?.Supports(ContentOperation.SchedulePublication) == true),
        ("import", operations => operations?.Supports(ContentOperation.Import) == true),
        ("publishingRestrictions", operations => operations?.Supports(ContentOperation.SetPublishingRestrictions) == true)
    };

    /// <summary>
    /// Validates before loading anything: a null list, null entries, or repeated ids throw. It
    /// works on a copy and loads roots sequentially in registration order. Facts come from the
    /// registration with a null Backend, since no live backend is available on this path.
    /// </summary>
    private static async Task<IDictionary<string, object>> BuildAsync(
        IReadOnlyList<ContentStoreRegistration> registrations,
        Guid? settingsItemId,
        Func<ContentStoreRegistration, Task<IEnumerable<IDictionary<string, object>>>> rootsOf)
    {
        if (registrations == null)
        {
            throw new ArgumentNullException(nameof(registrations));
        }
        var snapshot = registrations.ToArray();
        if (snapshot.Any(registration => registration == null))
        {
            throw new ArgumentException("A content model registration cannot be null.", nameof(registrations));
        }
        // Ordinal distinct count against the array length: ids "a" and "A" pass, while "a" and "a"
        // throw.
        if (snapshot.Select(registration => registration.Store.Id).Distinct(StringComparer.Ordinal).Count()
            != snapshot.Length)
        {
            throw new ArgumentException(
                "A content model view cannot contain the same exact store twice.",
                nameof(registrations));
        }
        var roots = new List<IDictionary<string, object>>();
        foreach (var registration in snapshot)
        {
            roots.AddRange(await rootsOf(registration).ConfigureAwait(false));
        }

        return Document(
            snapshot
                .Select(registration => new StoreFacts(
                    registration.Store,
                    registration.Capabilities,
                    DefaultLocaleOf(registration),
                    VersionedOf(registration),
                    null,
                    OperationsOf(registration),
                    MediaOf(registration),
                    ChildOrderOf(registration)))
                .ToArray(),
            settingsItemId,
            roots);
    }

    /// <summary>
    /// Assembles the final model. "dates" is always "iso8601", and settingsItemId is written in
    /// hyphenated "D" form, or null when absent.
    /// </summary>
    private static IDictionary<string, object> Document(
        IReadOnlyList<StoreFacts> facts,
        Guid? settingsItemId,
        IReadOnlyList<IDictionary<string, object>> roots)
    {
        // Example: writable A, then writable default-editable B, gives B; writable A, then
        // read-only default-editable C, gives A; no writable store gives null.
        var defaultStore = facts.FirstOrDefault(value => value.Store.IsDefaultEditable && value.Store.CanWrite)
                           ?? facts.FirstOrDefault(value => value.Store.CanWrite);
        return new Dictionary<string, object>
        {
            ["defaultStore"] = defaultStore?.Store.Id,
            ["dates"] = "iso8601",
            ["settingsItemId"] = settingsItemId?.ToString("D"),
            ["stores"] = facts.Select(store => new Dictionary<string, object>
            {
                ["id"] = store.Store.Id,
                ["name"] = store.Store.Name,
                ["providerName"] = store.Store.ProviderName,
                ["canWrite"] = store.Store.CanWrite,
                ["isDefaultEditable"] = store.Store.IsDefaultEditable,
                ["capabilities"] = CapabilitiesOf(store),
                ["defaultLocale"] = store.DefaultLocale,
                ["versioned"] = store.Versioned,
                ["mediaFolderType"] = MediaFolderTypeOf(store.Media),
                ["mediaAltText"] = MediaAltTextOf(store.Media),
                ["childOrder"] = store.ChildOrder
            }).ToArray(),
            ["roots"] = roots
        };
    }

    private static IDictionary<string, string> CapabilitiesOf(StoreFacts store)
    {
        // Every ContentCapability value is keyed by its camel-cased name with its camel-cased
        // level. The command entries are then added: "readWrite" if supported on a writable store,
        // "read" if supported on a read-only one, otherwise "none".
        var values = Enum.GetValues(typeof(ContentCapability)).Cast<ContentCapability>().ToDictionary(
            capability => Camel(capability.ToString()),
            capability => Camel(store.Capabilities.Get(capability).ToString()));
        foreach (var command in CommandFacts)
        {
            values[command.Name] = command.Supports(store.Operations)
                ? (store.Store.CanWrite ? "readWrite" : "read")
                : "none";
        }
        return values;
    }

    /// <summary>
    /// Any failure other than OutOfMemoryException while fetching the declaration is treated as
    /// having no operation declaration, so every command reports "none".
    /// </summary>
    private static StoreOperationCapabilities OperationsOf(
        ContentStoreRegistration registration)
    {
        try
        {
            var declaration = registration.GetCapability<IContentBackendDeclaration>();
            return declaration?.Capabilities;
        }
        catch (Exception exception) when (!(exception is OutOfMemoryException))
        {
            return null;
        }
    }

    private static IContentMedia MediaOf(ContentStoreRegistration registration)
    {
        try { return registration.GetCapability<IContentMedia>(); }
        catch (Exception exception) when (!(exception is OutOfMemoryException)) { return null; }
    }

    /// <summary>
    /// A folder type key is reported only when the media folder type keeps folders; otherwise, and
    /// on any failure other than OutOfMemoryException, the result is null.
    /// </summary>
    private static string MediaFolderTypeOf(IContentMedia media)
    {
        try
        {
            var type = media?.FolderType();
            return type is { KeepsFolders: true } ? type.TypeKey : null;
        }
        catch (Exception exception) when (!(exception is OutOfMemoryException)) { return null; }
    }

    /// <summary>
    /// Unrecognised alt-text places are sent as "none"; a missing medium field id is written as
    /// null rather than omitted.
    /// </summary>
    private static IDictionary<string, object> MediaAltTextOf(IContentMedia media)
    {
        try
        {
            var alt = media?.AltText();
            if (alt == null)
            {
                return null;
            }
            string place = alt.Place switch
            {
                ContentMediaAltTextPlace.ImageValue => "imageValue",
                ContentMediaAltTextPlace.Medium => "medium",
                _ => "none"
            };
            return new Dictionary<string, object>
            {
                ["place"] = place,
                ["mediumFieldId"] = alt.MediumFieldId?.ToString("D")
            };
        }
        catch (Exception exception) when (!(exception is OutOfMemoryException)) { return null; }
    }

    /// <summary>
    /// An explicit non-blank default wins, then the first locale flagged default with a non-blank
    /// code, then the first with any non-blank code. Example: DefaultLocale " " with locales en
    /// (not default) and de (default) gives "de".
    /// </summary>
    private static string DefaultLocaleOf(ContentBackend backend)
    {
        if (backend == null)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(backend.DefaultLocale))
        {
            return backend.DefaultLocale;
        }
        var locales = backend.Locales ?? Array.Empty<ContentStoreLocale>();
        return (locales.FirstOrDefault(locale => locale != null && locale.IsDefault
            && !string.IsNullOrWhiteSpace(locale.Code))
                ?? locales.FirstOrDefault(locale => locale != null
                    && !string.IsNullOrWhiteSpace(locale.Code)))?.Code;
    }

    /// <summary>
    /// Null when there is no backend or no versioning value; otherwise true for any mode other than
    /// Unversioned.
    /// </summary>
    private static bool? VersionedOf(ContentBackend backend)
        => backend?.Versioning is { } versioning
            ? versioning != ContentVersioning.Unversioned
            : (bool?)null;

    /// <summary>
    /// Same fallback order as the backend version, but any exception, OutOfMemoryException
    /// included, yields null.
    /// </summary>
    private static string DefaultLocaleOf(ContentStoreRegistration registration)
    {
        try
        {
            var declaration = registration.GetCapability<IContentBackendDeclaration>();
            if (declaration == null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(declaration.DefaultLocale))
            {
                return declaration.DefaultLocale;
            }
            var locales = declaration.Locales ?? Array.Empty<ContentStoreLocale>();
            return (locales.FirstOrDefault(locale => locale != null && locale.IsDefault
                    && !string.IsNullOrWhiteSpace(locale.Code))
                ?? locales.FirstOrDefault(locale => locale != null
                    && !string.IsNullOrWhiteSpace(locale.Code)))?.Code;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool? VersionedOf(ContentStoreRegistration registration)
    {
        try
        {
            var declaration = registration.GetCapability<IContentBackendDeclaration>();
            return declaration == null ? null : declaration.Versioning != ContentVersioning.Unversioned;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only ByDisplayName gets its own name; every other order is reported as "native".
    /// </summary>
    private static string ChildOrderOf(ContentBackend backend)
        => backend == null ? null : ChildOrderName(backend.ChildOrder);

    private static string ChildOrderOf(ContentStoreRegistration registration)
    {
        try
        {
            var declaration = registration.GetCapability<IContentBackendDeclaration>();
            return declaration == null ? null : ChildOrderName(declaration.ChildOrder);
        }
        catch (Exception) { return null; }
    }

    private static string ChildOrderName(ContentChildOrder order)
        => order == ContentChildOrder.ByDisplayName ? "byDisplayName" : "native";

    /// <summary>
    /// Lower-cases only the first character, so "ABC" becomes "aBC"; the input must be non-empty.
    /// </summary>
    private static string Camel(string value)
        => char.ToLowerInvariant(value[0]) + value.Substring(1);

    /// <summary>
    /// Immutable per-store bundle read by Document; Backend is set only on the live-store path,
    /// where it also supplies the browse source for roots.
    /// </summary>
    private sealed class StoreFacts
    {
        public StoreFacts(
            ContentStore store,
            ContentCapabilitySet capabilities,
            string defaultLocale,
            bool? versioned,
            ContentBackend backend,
            StoreOperationCapabilities operations,
            IContentMedia media,
            string childOrder)
        {
            Store = store;
            Capabilities = capabilities;
            DefaultLocale = defaultLocale;
            Versioned = versioned;
            Backend = backend;
            ChildOrder = childOrder;
            Operations = operations;
            Media = media;
        }

        public ContentStore Store { get; }
        public ContentCapabilitySet Capabilities { get; }
        public string DefaultLocale { get; }
        public bool? Versioned { get; }
        public ContentBackend Backend { get; }
        public string ChildOrder { get; }
        public StoreOperationCapabilities Operations { get; }
        public IContentMedia Media { get; }
    }
}
