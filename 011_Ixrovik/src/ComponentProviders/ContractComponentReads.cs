/*
 * Answers item reads by resolving a store id to a ContentBackend through the Stores registry and
 * calling its Browse, Editable and Types contracts. These reads cover an item's description, path
 * lookups, existence, children, version numbers, one field value, language versions, type key,
 * presentation and query selection. Most public reads run the same sequence: Backend resolves the
 * store, LocaleFor settles the locale (falling back to the backend default), then a ContentRef
 * goes to the browse contract. Stubs that come back are turned into descriptors by Project, which
 * records each stub in a weak table so TypeKeyOf and PresentationOf can reach it later. Exceptions
 * from the registry and backends are caught and surface as null, false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Extensions.Query;
using Ixrovik.Operations;

namespace Ixrovik.ComponentProviders;

/// <summary>The contract-backed component reads: children, the item itself, its version count, its one field value, its schema handle.</summary>
public static class ContractComponentReads
{
    private static readonly LocatedOnce<IContentStores> Registry = new();
    /// <summary>
    /// The getter passes the stored registry value through PersonReadRoute.InScope on every read,
    /// so callers get what that returns; the setter writes the registry directly.
    /// </summary>
    public static IContentStores Stores { get => PersonReadRoute.InScope(Registry.Value); set => Registry.Value = value; }

    /// <summary>
    /// Prefers the Id of the store registered under the name; if that is blank, the name itself is
    /// returned only when it also resolves to a backend. A blank name or any exception gives null.
    /// Example: "web" registered with Id "s1" returns "s1".
    /// </summary>
    public static string? StoreIdNamed(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            var registered = Stores?.StoreNamed(name)?.Id;
            if (!string.IsNullOrWhiteSpace(registered)) return registered;
            return Stores?.Resolve(name) is not null ? name : null;
        }
        catch { return null; }
    }

    public static ContentItemDescriptor? Describe(string storeId, Guid itemId, string? locale = null, int? version = null)
    {
        // Both the stub and the backend are required, because Project needs the backend to turn
        // the stub's version selector into a persisted number.
        if (Stub(storeId, itemId, locale, version, out var backend) is { } stub && backend is not null) return Project(backend, stub);
        return null;
    }

    // The bound stub behind a row, for reads the contract answers beyond the descriptor (presentation and the like).
    public static ContentStub? Stub(string storeId, Guid itemId, string? locale = null, int? version = null)
        => Stub(storeId, itemId, locale, version, out _);

    /// <summary>
    /// Resolves the path in the settled locale and then describes the resulting id. The resolved
    /// language, not the caller's raw locale, is passed on, so the default-locale fallback happens
    /// once.
    /// </summary>
    public static ContentItemDescriptor? ItemAtPath(string storeId, string path, string? locale = null, int? version = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var backend = Backend(storeId);
        var browse = backend?.Browse;
        if (backend is null || browse is null) return null;
        var language = LocaleFor(backend, locale);
        if (language is null) return null;
        ContentRef? reference;
        try { reference = browse.Resolve(storeId, path, language); }
        catch { return null; }
        if (reference is null) return null;
        // Only a positive version is forwarded; null, zero or negative describe the current
        // version.
        return version is > 0 ? Describe(storeId, reference.ItemId, language, version) : Describe(storeId, reference.ItemId, language);
    }

    /// <summary>
    /// An item counts as present when the browse contract returns any locale list for it, even an
    /// empty one. An empty id, an unresolved store or a thrown call all give false.
    /// </summary>
    public static bool Exists(string storeId, Guid itemId)
    {
        if (itemId == Guid.Empty) return false;
        var browse = Backend(storeId)?.Browse;
        if (browse is null) return false;
        try
        {
            return browse.LocalesOf(storeId, itemId) is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same steps as ItemAtPath, but stops at the resolved id without describing the item.
    /// </summary>
    public static Guid? IdAtPath(string storeId, string path, string? locale = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var backend = Backend(storeId);
        var browse = backend?.Browse;
        if (backend is null || browse is null) return null;
        var language = LocaleFor(backend, locale);
        if (language is null) return null;
        try
        {
            return browse.Resolve(storeId, path, language)?.ItemId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank reference language becomes null so the backend default applies. The reference's
    /// version is honoured only when it also carries a language. Example: Language "" with Version
    /// 3 describes the current version in the default locale.
    /// </summary>
    public static ContentItemDescriptor? ItemAt(ContentItemReference? reference, string? retainedName, string? defaultStoreId)
    {
        if (reference is null || reference.Id == Guid.Empty) return null;
        var storeId = StoreOf(reference.StoreId, retainedName, defaultStoreId);
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        var language = string.IsNullOrWhiteSpace(reference.Language) ? null : reference.Language;
        return Describe(storeId, reference.Id, language, language is not null && reference.Version > 0 ? reference.Version : null);
    }

    /// <summary>
    /// Precedence is the exact id (returned unchecked), then the retained name, then the default. A
    /// non-blank name that fails to resolve yields null, not defaultStoreId.
    /// </summary>
    public static string? StoreOf(string? exactStoreId, string? retainedName, string? defaultStoreId)
    {
        if (!string.IsNullOrWhiteSpace(exactStoreId)) return exactStoreId;
        if (!string.IsNullOrWhiteSpace(retainedName)) return StoreIdNamed(retainedName);
        return defaultStoreId;
    }

    public static IReadOnlyList<ContentItemDescriptor> Children(ContentItemDescriptor? parent)
        => parent is null ? Array.Empty<ContentItemDescriptor>() : Children(parent.StoreId, parent.Id, parent.LanguageName);

    /// <summary>
    /// An empty id, an unresolved store or an unusable locale return an empty list rather than
    /// null. The children are read at the current version.
    /// </summary>
    public static IReadOnlyList<ContentItemDescriptor> Children(string storeId, Guid itemId, string? locale)
    {
        var backend = Backend(storeId);
        var browse = backend?.Browse;
        if (backend is null || browse is null || itemId == Guid.Empty) return Array.Empty<ContentItemDescriptor>();
        var language = LocaleFor(backend, locale);
        if (language is null) return Array.Empty<ContentItemDescriptor>();
        IReadOnlyList<ContentStub>? stubs;
        try
        {
            var page = ListingBridge.Wait(ContentListings.ChildrenBoundedAsync(browse,
                new ContentRef(storeId, itemId, language, VersionSelector.Current), 10000));
            // A page not marked complete is discarded whole, so callers get an empty list rather
            // than a partial one.
            stubs = page is { IsComplete: true } ? page.Rows : null;
        }
        catch
        {
            return Array.Empty<ContentItemDescriptor>();
        }
        if (stubs is null || stubs.Count == 0) return Array.Empty<ContentItemDescriptor>();
        var folders = new List<ContentItemDescriptor>(stubs.Count);
        foreach (var stub in stubs) folders.Add(Project(backend, stub));
        return folders;
    }

    /// <summary>
    /// Zero both for a null item and when VersionNumbers fails and returns null.
    /// </summary>
    public static int VersionCount(ContentItemDescriptor? item)
        => item is null ? 0 : VersionNumbers(item.StoreId, item.Id, item.LanguageName)?.Count ?? 0;

    /// <summary>
    /// Lists the item's versions at the current selector and maps each selector to its persisted
    /// number through Editable, in the order VersionsOf returns them. A throw while mapping any one
    /// version discards the whole list and returns null.
    /// </summary>
    public static IReadOnlyList<int>? VersionNumbers(string storeId, Guid itemId, string? locale)
    {
        var backend = Backend(storeId);
        var browse = backend?.Browse;
        if (backend is null || browse is null || itemId == Guid.Empty) return null;
        var language = LocaleFor(backend, locale);
        if (language is null) return null;
        try
        {
            var versions = browse.VersionsOf(new ContentRef(storeId, itemId, language, VersionSelector.Current), language);
            if (versions is null) return null;
            var numbers = new List<int>(versions.Count);
            foreach (var version in versions) numbers.Add(backend.Editable.PersistedVersionOf(version.Selector));
            return numbers;
        }
        catch
        {
            return null;
        }
    }

    public static string? FieldValue(ContentItemDescriptor? item, string field)
    {
        if (item is null || string.IsNullOrWhiteSpace(field)) return null;
        var backend = Backend(item.StoreId);
        var browse = backend?.Browse;
        if (backend is null || browse is null || item.Id == Guid.Empty) return null;
        var language = LocaleFor(backend, item.LanguageName);
        if (language is null) return null;
        IReadOnlyList<FieldValue>? values;
        try
        {
            // The selected version's values, as the backend reads them.
            var selector = item.Version > 0 ? backend.Editable.SelectorForPersistedVersion(item.Version) : VersionSelector.Current;
            values = browse.FieldsOf(new ContentRef(item.StoreId, item.Id, language, selector), NativeListing);
        }
        catch
        {
            return null;
        }
        if (values is null) return null;
        // A GUID token names the field by its id; anything else is a field name, compared case-insensitively.
        var byId = Guid.TryParse(field, out var fieldId) && fieldId != Guid.Empty;
        foreach (var row in values)
        {
            // Rows arrive in the order NativeListing asks for, so when names repeat, the first row
            // enumerated wins. Example: "title" matches a row named "Title".
            if (byId ? row.FieldId == fieldId : string.Equals(row.Name, field, StringComparison.OrdinalIgnoreCase)) return row.NativeValue;
        }
        return null;
    }

    // Every language version of an item that has at least one version; an item no longer present in its store has none.
    public static IEnumerable<ContentItemDescriptor> LanguageVersionsOf(ContentItemDescriptor? item)
    {
        // As an iterator, none of these checks or lookups run until the result is enumerated.
        if (item is null) yield break;
        var backend = Backend(item.StoreId);
        var browse = backend?.Browse;
        if (backend is null || browse is null) yield break;
        if (item.Id == Guid.Empty) yield break;
        IReadOnlyList<string>? languages;
        try { languages = browse.LocalesOf(item.StoreId, item.Id); }
        catch { languages = null; }
        if (languages is null) yield break;
        foreach (var language in languages)
        {
            // The descriptor passed in is reused for its own language. Other languages are
            // described afresh at their current version in that locale.
            var card = string.Equals(language, item.LanguageName, StringComparison.Ordinal) ? item : Describe(item.StoreId, item.Id, language);
            // Languages that cannot be described, or whose version list is empty or unreadable,
            // are skipped. Each language costs a separate versions lookup.
            if (card is not null && VersionCount(card) > 0) yield return card;
        }
    }

    public static string? TypeKeyOf(ContentItemDescriptor? item)
    {
        if (item is null) return null;
        // ConditionalWeakTable matches by object identity, so only descriptors produced by Project
        // hit here. An equal descriptor built elsewhere falls back to a fresh stub lookup.
        if (Projected.TryGetValue(item, out var stub)) return stub.Type;
        return Stub(item.StoreId, item.Id, item.LanguageName, item.Version > 0 ? item.Version : null)?.Type;
    }

    public static ContentPresentation? PresentationOf(ContentItemDescriptor? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.StoreId) || item.Id == Guid.Empty) return null;
        var browse = Backend(item.StoreId)?.Browse;
        if (browse is null) return null;
        // Uses the recorded stub's reference when this descriptor came from Project. Otherwise it
        // re-describes the item at its positive version or at current.
        var reference = Projected.TryGetValue(item, out var stub) ? stub.Reference : Stub(item.StoreId, item.Id, item.LanguageName, item.Version > 0 ? item.Version : null)?.Reference;
        if (reference is null) return null;
        try { return browse.PresentationOf(reference); }
        catch { return null; }
    }

    // A store's native type id is an interior identity; resolve it through the contract to the key the editor reads.
    public static string? TypeKeyOf(string storeId, Guid nativeTypeId)
    {
        if (nativeTypeId == Guid.Empty) return null;
        var types = Backend(storeId)?.Types;
        if (types is null) return null;
        try { return types.TypeKeyOf(storeId, nativeTypeId); }
        catch { return null; }
    }

    private static readonly LocatedOnce<IContentExtensions> ExtensionRegistry = new();
    /// <summary>
    /// Unlike Stores, this getter returns the registry value as stored.
    /// </summary>
    public static IContentExtensions? Extensions { get => ExtensionRegistry.Value; set => ExtensionRegistry.Value = value; }

    /// <summary>The first item the hosting store's query extension selects for an expression, relative to a context item;
    /// a selected item that can no longer be described is skipped for the next selected.</summary>
    public static ContentItemDescriptor? FirstSelected(IContentExtensions? view, ContentItemDescriptor? context, string expression)
    {
        if (context is null || context.Id == Guid.Empty || string.IsNullOrWhiteSpace(context.StoreId) || string.IsNullOrWhiteSpace(context.LanguageName) || string.IsNullOrWhiteSpace(expression)) return null;
        var anchor = new ContentRef(context.StoreId, context.Id, context.LanguageName, VersionSelector.Current);
        // A system store without a query extension in the given view falls back to the shared registry.
        var registry = view ?? Extensions;
        var extension = registry?.Of<IQueryLanguageExtension>(anchor.StoreId);
        // This fallback only applies when a view was supplied, since with a null view the registry
        // is already Extensions.
        if (extension is null && view is not null && IsSystemStore(anchor.StoreId)) extension = Extensions?.Of<IQueryLanguageExtension>(anchor.StoreId);
        var selected = extension?.Select(anchor, expression);
        if (selected is null) return null;
        foreach (var stub in selected)
        {
            var reference = stub?.Reference;
            // Selected rows pointing into a different store than the anchor are skipped rather
            // than returned.
            if (reference is null || !string.Equals(reference.StoreId, anchor.StoreId, StringComparison.Ordinal)) continue;
            // The row's reference is described as given, including its version selector, and the
            // result is recorded in Projected.
            var descriptor = DescribeRow(reference);
            if (descriptor is not null) return descriptor;
        }
        return null;
    }

    // Whether a store is registered but not among the listed content stores.
    public static bool IsSystemStore(string storeId)
    {
        var stores = Stores;
        if (stores is null || string.IsNullOrWhiteSpace(storeId)) return false;
        try
        {
            if (stores.RegistrationOf(storeId) is null) return false;
            // Store ids are compared ordinally; a registered id that matches any listed store is
            // not a system store.
            foreach (var store in stores.Stores) if (string.Equals(store?.Id, storeId, StringComparison.Ordinal)) return false;
            return true;
        }
        catch { return false; }
    }

    private static ContentItemDescriptor? DescribeRow(ContentRef reference)
    {
        var backend = Backend(reference.StoreId);
        var browse = backend?.Browse;
        if (backend is null || browse is null) return null;
        ContentStub? stub;
        try { stub = browse.Describe(reference); }
        catch { return null; }
        return stub is not null ? Project(backend, stub) : null;
    }

    private static ContentStub? Stub(string storeId, Guid itemId, string? locale, int? version, out ContentBackend? backend)
    {
        // The backend is assigned before any check, so callers can read it even when the stub
        // comes back null.
        backend = Backend(storeId);
        var browse = backend?.Browse;
        if (backend is null || browse is null || itemId == Guid.Empty) return null;
        var language = LocaleFor(backend, locale);
        if (language is null) return null;
        try
        {
            var selector = version is > 0 ? backend.Editable.SelectorForPersistedVersion(version.Value) : VersionSelector.Current;
            return browse.Describe(new ContentRef(storeId, itemId, language, selector));
        }
        catch
        {
            return null;
        }
    }

    // The stub behind each projected descriptor, so later reads reach it without a second lookup.
    private static readonly ConditionalWeakTable<ContentItemDescriptor, ContentStub> Projected = new();
    /// <summary>
    /// Field reads use effective inheritance and keep the order in which the store enumerates
    /// fields.
    /// </summary>
    private static readonly ContentFieldListing NativeListing = new(ContentFieldInheritance.Effective, ContentFieldOrder.AsStoreEnumerates, true);

    /// <summary>
    /// Each call builds a new descriptor, so adding it to Projected never meets an existing key.
    /// </summary>
    private static ContentItemDescriptor Project(ContentBackend backend, ContentStub stub)
    {
        var reference = stub.Reference;
        int persisted;
        // A moving selector such as current has no persisted number and is stored as 0, which the
        // Version > 0 checks elsewhere read as "current". A failed mapping is also stored as 0.
        try { persisted = reference.Version.IsMoving ? 0 : backend.Editable.PersistedVersionOf(reference.Version); }
        catch { persisted = 0; }
        var descriptor = new ContentItemDescriptor(reference.ItemId, stub.Name,
            string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
            stub.Place, reference.StoreId, reference.Locale, persisted, Guid.Empty, stub.Schema.DisplayName,
            stub.Parent?.ItemId ?? Guid.Empty, false, stub.IsMediaItem);
        Projected.Add(descriptor, stub);
        return descriptor;
    }

    /// <summary>
    /// A blank id and any exception from the registry both give null, so callers treat an unknown
    /// store and a failing store alike.
    /// </summary>
    private static ContentBackend? Backend(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId)) return null;
        try { return Stores?.Resolve(storeId); }
        catch { return null; }
    }

    private static string? LocaleFor(ContentBackend backend, string? locale)
    {
        var value = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
        // A blank locale takes the backend default; "*" is rejected either way. Example: locale
        // null with default "en" gives "en", while locale "*" gives null and the calling read
        // returns nothing.
        return !string.IsNullOrWhiteSpace(value) && value != "*" ? value : null;
    }
}
