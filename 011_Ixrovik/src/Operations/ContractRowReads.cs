using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Service-side editing reads over the contract by content coordinate: rows, fields, reference
    /// targets, presentations, locales and version numbers. Reads only; every read is throw-safe.
    /// </summary>
    public static class ContractRowReads
    {
        // Resolved once at first use; a caller may assign a different registry.
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();
        /// <summary>
        /// Every read goes through the person-scoped view of the registry, not the raw registry.
        /// </summary>
        public static IContentStores Stores { get { return PersonReadRoute.InScope(Registry.Value); } set { Registry.Value = value; } }

        /// <summary>
        /// An item as a persisted contract row, carrying its persisted version number. A blank locale
        /// folds to the store's default locale; the invariant marker is refused. Never throws: null on
        /// an absent or unservable target.
        /// </summary>
        public static ContractRow Describe(string storeId, Guid itemId, string locale = null, int? version = null)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;
            ContentBackend backend;
            // Resolution failures return null, as do absent stores, so callers never see an
            // exception.
            try { backend = Stores?.Resolve(storeId); }
            catch (Exception) { return null; }
            var browse = backend?.Browse;
            if (backend == null || browse == null) return null;
            var resolvedLocale = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(resolvedLocale)) return null;
            // "*" is the invariant marker; these reads serve only concrete locales.
            if (resolvedLocale == "*") return null;
            try
            {
                // Version zero, a negative version or no version at all reads the current version.
                var selector = version.HasValue && version.Value > 0 ? backend.Editable.SelectorForPersistedVersion(version.Value) : VersionSelector.Current;
                var stub = browse.Describe(new ContentRef(storeId, itemId, resolvedLocale, selector));
                // The row carries the persisted number translated from the stub's selector, not
                // the requested version.
                return stub == null ? null : new ContractRow(stub, backend.Editable.PersistedVersionOf(stub.Reference.Version));
            }
            catch (Exception) { return null; }
        }

        public static FieldValue FieldById(string storeId, Guid itemId, string locale, int? version, Guid fieldId)
        {
            if (fieldId == Guid.Empty) return null;
            // An empty field id yields null before any store is resolved.
            return Ask<FieldValue>(storeId, itemId, locale, version, (browse, reference) => browse.FieldValueById(reference, fieldId));
        }

        /// <summary>
        /// The item id a reference value points at, resolved through the owning store. A target in
        /// another store, a failure, or the invariant locale yields null.
        /// </summary>
        public static Guid? ReferenceTargetIdIn(string storeId, string locale, Ixrovik.Content.Contracts.ContentReferenceValue reference)
        {
            if (reference == null || string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(locale)) return null;
            if (locale == "*") return null;
            try
            {
                var target = Stores?.Resolve(storeId)?.Browse?.ResolveReference(reference, locale);
                // A target resolved into another store is treated as unresolvable here.
                return target != null && string.Equals(target.StoreId, storeId, StringComparison.Ordinal) ? (Guid?)target.ItemId : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The owning store's presentation for one row, or null.</summary>
        public static ContentPresentation PresentationOf(string storeId, Guid itemId, string locale, int? version = null) =>
            Ask<ContentPresentation>(storeId, itemId, locale, version, (browse, reference) => browse.PresentationOf(reference));

        /// <summary>
        /// Whether the owning store currently serves contract browse at all. Throw-safe.
        /// </summary>
        public static bool ServesBrowse(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return false;
            try { return Stores?.Resolve(storeId)?.Browse != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Which locales exist for this item in the owning store. Never throws: null on any failure or
        /// a missing backend, so the caller can tell "list unavailable" from "no locales".
        /// </summary>
        public static IReadOnlyList<string> LocalesOf(string storeId, Guid itemId)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;
            // Null means unavailable, while an empty list from the store passes through as "no
            // locales".
            try { return Stores?.Resolve(storeId)?.Browse?.LocalesOf(storeId, itemId); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The persisted version numbers of one locale of an item. Never throws; null on any failure or
        /// a missing backend.
        /// </summary>
        public static IReadOnlyList<int> VersionNumbersOf(string storeId, Guid itemId, string locale)
        {
            // Unlike Describe, a blank locale is not folded to the default here; it yields null.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || locale == "*") return null;
            try
            {
                var backend = Stores?.Resolve(storeId);
                var browse = backend?.Browse;
                if (backend == null || browse == null) return null;
                // Each version's selector is translated to its persisted number.
                var versions = browse.VersionsOf(new ContentRef(storeId, itemId, locale, VersionSelector.Current), locale);
                if (versions == null) return null;
                var numbers = new List<int>(versions.Count);
                foreach (var version in versions) numbers.Add(backend.Editable.PersistedVersionOf(version.Selector));
                return numbers;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The shared guard for single-item reads: resolve the store, fold the locale, pick a
        /// selector, then ask. Any failure gives null.
        /// </summary>
        private static T Ask<T>(string storeId, Guid itemId, string locale, int? version, Func<IContentBrowse, ContentRef, T> ask)
            where T : class
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;
            ContentBackend backend;
            // Resolution is guarded separately so a throwing registry returns null before the
            // locale is checked.
            try { backend = Stores?.Resolve(storeId); }
            catch (Exception) { return null; }
            var browse = backend?.Browse;
            if (backend == null || browse == null) return null;
            // A blank locale folds to the store's default locale; the invariant marker is refused.
            var resolvedLocale = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(resolvedLocale)) return null;
            if (resolvedLocale == "*") return null;
            try
            {
                var selector = version.HasValue && version.Value > 0 ? backend.Editable.SelectorForPersistedVersion(version.Value) : VersionSelector.Current;
                return ask(browse, new ContentRef(storeId, itemId, resolvedLocale, selector));
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>A contract item stub together with its persisted version number.</summary>
    public sealed class ContractRow
    {
        public ContractRow(ContentStub stub, int version)
        {
            Stub = stub ?? throw new ArgumentNullException("stub");
            Version = version;
        }

        public ContentStub Stub { get; }
        public string StoreId => Stub.Reference.StoreId;
        public Guid ItemId => Stub.Reference.ItemId;
        public string Locale => Stub.Reference.Locale;
        public int Version { get; }
        public string Name => Stub.Name;
        public string DisplayName => Stub.DisplayName;
        public string Place => Stub.Place;
        public string TypeName => Stub.Schema.DisplayName;

        public ItemDescriptor ToWireDescriptor() => new ItemDescriptor
        {
            Id = ItemId.ToString(),
            Name = Name,
            Path = Place,
            Version = Version,
            Language = Locale,
            Database = StoreId,
            NativeId = Stub.Reference.NativeId
        };

        /// <summary>
        /// Locale comparison is ordinal and case-sensitive; a null version matches any version.
        /// </summary>
        public bool Is(string storeId, Guid itemId, string locale, int? version = null) =>
            string.Equals(StoreId, storeId, StringComparison.Ordinal) && ItemId == itemId
            && string.Equals(Locale, locale, StringComparison.Ordinal)
            && (!version.HasValue || Version == version.Value);
    }

    /// <summary>
    /// Item reads projected to the compat descriptor shape, through the request-scoped store registry.
    /// </summary>
    public static class ContractServiceReads
    {
        /// <summary>The live item row as a descriptor, or null when no row is readable.</summary>
        public static ContentItemDescriptor Read(ItemDescriptor descriptor, IContentStores registry = null, bool withChildren = false)
        {
            ContentBackend backend;
            // true asks for the live row; ReadSelected passes false for the selected version.
            return Project(ContractGatedReads.ReadRow(RegistryOf(registry), descriptor, true, out backend), backend, withChildren);
        }

        /// <summary>The selected-version counterpart of <see cref="Read"/>.</summary>
        public static ContentItemDescriptor ReadSelected(ItemDescriptor descriptor, IContentStores registry = null, bool withChildren = false)
        {
            ContentBackend backend;
            return Project(ContractGatedReads.ReadRow(RegistryOf(registry), descriptor, false, out backend), backend, withChildren);
        }

        /// <summary>
        /// An explicit registry takes precedence over the shared one, and both are person-scoped.
        /// </summary>
        private static IContentStores RegistryOf(IContentStores registry) =>
            PersonReadRoute.InScope(registry ?? ContractGatedReads.Stores);

        /// <summary>
        /// The database's type GUID for a contract type key: the key parsed as a GUID when the backend
        /// lists that GUID under exactly this key, otherwise an empty GUID.
        /// </summary>
        public static Guid NativeTypeIdOf(ContentBackend backend, string storeId, string typeKey)
        {
            if (backend == null || string.IsNullOrWhiteSpace(storeId)
                || string.IsNullOrWhiteSpace(typeKey) || !Guid.TryParse(typeKey, out var typeId)
                || typeId == Guid.Empty) return Guid.Empty;
            var types = backend.Types;
            if (types == null) return Guid.Empty;
            // The GUID is accepted only if the backend maps it back to exactly the same key text,
            // so a differently formatted GUID string is rejected.
            try { return string.Equals(types.TypeKeyOf(storeId, typeId), typeKey, StringComparison.Ordinal) ? typeId : Guid.Empty; }
            catch (Exception) { return Guid.Empty; }
        }

        /// <summary>One contract row as the descriptor shape; null without a row.</summary>
        internal static ContentItemDescriptor Project(ContractRow row, ContentBackend backend, bool withChildren)
        {
            if (row == null) return null;
            var stub = row.Stub;
            var typeId = NativeTypeIdOf(backend, row.StoreId, stub.Type);
            bool withChildren_;
            // A throwing HasChildren is read as no children rather than failing the projection.
            try { withChildren_ = withChildren && stub.HasChildren; }
            catch (Exception) { withChildren_ = false; }
            // Invariant-locale rows are projected with an empty language.
            var invariantLocale = ContentLocales.IsInvariant(row.Locale);
            // A type without a native GUID keeps its textual key.
            return new ContentItemDescriptor(
                row.ItemId, row.Name, string.IsNullOrWhiteSpace(row.DisplayName) ? row.Name : row.DisplayName,
                row.Place, row.StoreId, invariantLocale ? string.Empty : row.Locale, row.Version, typeId,
                row.TypeName, stub.Parent?.ItemId ?? Guid.Empty, withChildren_, stub.IsMediaItem) { TypeKey = typeId == Guid.Empty ? stub.Type : null };
        }
    }

    internal static class ContractStoreList
    {
        public static bool IsListed(IContentStores stores, string storeId)
        {
            if (stores == null || string.IsNullOrWhiteSpace(storeId)) return false;
            // Store ids are compared ordinally; a throwing store listing counts as not listed.
            try { var stores_ = stores.Stores; return stores_ != null && stores_.Any(store => store != null && string.Equals(store.Id, storeId, StringComparison.Ordinal)); }
            catch (Exception) { return false; }
        }

        public static ContentStoreRegistrationToken TokenOf(IContentStores stores, string storeId)
        {
            // Only a listed store yields a registration token.
            if (!IsListed(stores, storeId)) return null;
            try { return stores.RegistrationOf(storeId); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reference identity: a re-registered store produces a new token, so a token captured
        /// earlier stops counting as current.
        /// </summary>
        public static bool IsCurrent(IContentStores stores, ContentStoreRegistrationToken captured) =>
            captured != null && ReferenceEquals(TokenOf(stores, captured.StoreId), captured);
    }
}
