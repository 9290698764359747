using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;

namespace Ixrovik.Search
{
    /// <summary>
    /// Route-scoped, cache-free read helpers that consume <see cref="IContentStores"/> contracts
    /// directly. Avoids the legacy item/database caches entirely; resolution is always live.
    /// </summary>
    public static class ContractSearchReads
    {
        /// <summary>
        /// Resolved once per process; the setter replaces the shared value for every caller, so
        /// tests that set it affect every later read.
        /// </summary>
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();

        /// <summary>
        /// Writable for host bootstrap and tests. Reads route through <see cref="PersonReadRoute.InScope"/>.
        /// </summary>
        public static IContentStores Stores
        {
            // Every read is passed through the person read route, so the store set a caller sees
            // depends on the route in effect, not only on the registered value.
            get { return PersonReadRoute.InScope(Registry.Value); }
            set { Registry.Value = value; }
        }

        /// <summary>One backend's field value (null when the field is absent, empty when it has no value).</summary>
        public static string FieldValueOf(string storeId, Guid itemId, string locale, int persistedVersion, string fieldName)
        {
            // A blank field name returns null, the same answer as an absent field, so callers
            // cannot tell the two apart.
            if (string.IsNullOrWhiteSpace(fieldName)) return null;
            IContentBrowse browse;
            var reference = ReferenceFor(storeId, itemId, locale, persistedVersion, out _, out browse);
            if (reference == null || browse == null) return null;
            var field = browse.FieldValueOf(reference, fieldName);
            if (field == null) return null;
            // A present field with no canonical value becomes an empty string; null stays reserved
            // for "field absent".
            return field.CanonicalValue ?? string.Empty;
        }

        // The name of the field playing the given role on a store's type; null when it cannot be resolved.
        public static string FieldPlaying(string storeId, string typeKey, Ixrovik.Content.Contracts.ContentFieldRole role)
        {
            if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrEmpty(typeKey)) return null;
            // Any failure along the resolve, types, describe and role chain, thrown or null,
            // collapses to null so callers keep their own fallback.
            try { return Stores?.Resolve(storeId)?.Types?.DescribeType(storeId, typeKey)?.FieldPlaying(role)?.Name; }
            catch (Exception) { return null; }
        }

        /// <summary>The presentation at this version, or null when it cannot be resolved.</summary>
        public static ContentPresentation PresentationOf(string storeId, Guid itemId, string locale, int persistedVersion)
        {
            IContentBrowse browse;
            var reference = ReferenceFor(storeId, itemId, locale, persistedVersion, out _, out browse);
            if (reference == null || browse == null) return null;
            return browse.PresentationOf(reference);
        }

        /// <summary>Stub (name/path) of one item version from its contract identity, or null.</summary>
        public static ContentStub DescribeAt(string storeId, Guid itemId, string locale, int persistedVersion)
        {
            IContentBrowse browse;
            var reference = ReferenceFor(storeId, itemId, locale, persistedVersion, out _, out browse);
            if (reference == null || browse == null) return null;
            // Describe failures are swallowed here, unlike DescribeAtStoreDefault, which lets them
            // propagate.
            try { return browse.Describe(reference); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Every stored field of one backend instance/at-version as neutral <see cref="IndexableField"/> values,
        /// in the store's own declaration order, attributed through the backend's type description when available.
        /// </summary>
        public static IReadOnlyList<IndexableField> StoredFieldsOf(string storeId, Guid itemId, string locale, int persistedVersion)
        {
            ContentBackend backend;
            IContentBrowse browse;
            var reference = ReferenceFor(storeId, itemId, locale, persistedVersion, out backend, out browse);
            if (reference == null || browse == null) return null;
            // The type source may be null; field attribution is then skipped, and the values are
            // still returned.
            return StoredFieldsFrom(browse, backend?.Types, reference);
        }

        /// <summary>
        /// Pure field-leg core: descriptor type/searchability are looked up by the field's FieldId when present.
        /// Fields that cannot be enumerated yield <c>null</c> (consumer falls back) rather than a partial index.
        /// Rows without a stored order are dropped.
        /// </summary>
        internal static IReadOnlyList<IndexableField> StoredFieldsFrom(IContentBrowse browse, IContentTypes types, ContentRef reference)
        {
            IReadOnlyList<FieldValue> fields;
            // A store that cannot enumerate its fields yields null rather than an empty list,
            // which tells the consumer to fall back instead of indexing nothing.
            try { fields = browse.FieldsOf(reference); }
            catch (Exception) { return null; }
            if (fields == null) return null;

            IReadOnlyDictionary<Guid, ContentTypeFieldView> definitionsById = null;
            try
            {
                // The type description is optional: without it every field is still emitted, with
                // no type name and never excluded from text search.
                var type = types != null ? types.DescribeTypeOf(reference) : null;
                if (type != null)
                {
                    var byId = new Dictionary<Guid, ContentTypeFieldView>();
                    foreach (var definition in type.Fields)
                    {
                        // Definitions without a stable id cannot be matched to a field and are
                        // skipped; for a duplicate id the last definition wins.
                        if (definition == null || definition.FieldId == Guid.Empty) continue;
                        byId[definition.FieldId] = definition;
                    }
                    definitionsById = byId;
                }
            }
            catch (Exception)
            {
                // Description unavailable: keep the stored value, fall back downstream.
                definitionsById = null;
            }

            var result = new List<IndexableField>();
            foreach (var field in fields)
            {
                // Rows without a stored order cannot be placed in declaration order, so they are
                // dropped rather than appended at the end.
                if (field == null || field.StoredOrder == null) continue;
                ContentTypeFieldView definition = null;
                // Fields are matched by FieldId only, never by name, because Name is a rendering
                // label that need not be unique.
                if (field.FieldId != null && definitionsById != null) definitionsById.TryGetValue(field.FieldId.Value, out definition);
                result.Add(new IndexableField(
                    field.FieldId,
                    field.Name,
                    definition?.TypeKey,
                    field.CanonicalValue,
                    field.StoredOrder.Value,
                    definition == null ? (Func<bool>)null : () => ExcludedFromTextSearch(definition)));
            }

            // A defensive sort keeps the contract ("store declaration order, ascending").
            result.Sort(delegate(IndexableField left, IndexableField right) { return left.StoredOrder.CompareTo(right.StoredOrder); });
            // The sort compares StoredOrder only, so fields with equal order may come back in any
            // relative order.
            return result;
        }

        private static bool ExcludedFromTextSearch(ContentTypeFieldView definition)
        {
            // A definition that throws while reporting exclusion is treated as searchable, so the
            // field stays in the text index.
            try { return definition.IsExcludedFromTextSearch; }
            catch (Exception) { return false; }
        }

        /// <summary>The default-locale Current stub of an item in a store. Returns null when the store cannot be resolved
        /// or has no default locale, so the caller keeps its fallback.</summary>
        public static ContentStub DescribeAtStoreDefault(string storeId, Guid itemId)
        {
            // An empty Guid or blank store yields null before any store lookup.
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty) return null;
            var backend = Stores?.Resolve(storeId); var browse = backend?.Browse;
            // Without a default locale there is no reference to describe, so null lets the caller
            // keep its own name and path.
            if (backend == null || browse == null || string.IsNullOrWhiteSpace(backend.DefaultLocale)) return null;
            return browse.Describe(new ContentRef(storeId, itemId, backend.DefaultLocale, VersionSelector.Current));
        }

        /// <summary>Whether one stored identity is the given root or lies below it. Missing identity/backend/ancestor
        /// returns false and never throws.</summary>
        public static bool IsAtOrBelow(string storeId, Guid itemId, Guid rootId)
        {
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || rootId == Guid.Empty) return false;
            // An item counts as at or below itself, which is decided before any store is touched.
            if (itemId == rootId) return true;
            ContentBackend backend; try { backend = Stores?.Resolve(storeId); } catch (Exception) { return false; }
            var browse = backend?.Browse;
            if (backend == null || browse == null || string.IsNullOrWhiteSpace(backend.DefaultLocale)) return false;
            IReadOnlyList<ContentStub> ancestors;
            try { ancestors = browse.Ancestors(new ContentRef(storeId, itemId, backend.DefaultLocale, VersionSelector.Current)); }
            catch (Exception) { return false; }
            if (ancestors == null) return false;
            foreach (var ancestor in ancestors)
                if (ancestor != null && ancestor.Reference.ItemId == rootId) return true;
            return false;
        }

        /// <summary>The backend's declared locales in declaration order, or null
        /// when the backend does not declare any.</summary>
        public static IReadOnlyList<string> DeclaredLocales(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            var locales = Stores?.Resolve(storeId)?.Locales;
            // An empty declaration is reported the same as none: null, never an empty list.
            if (locales == null || locales.Count == 0) return null;

            var codes = new List<string>(locales.Count);
            foreach (var locale in locales)
            {
                if (!string.IsNullOrWhiteSpace(locale?.Code)) codes.Add(locale.Code);
            }
            // If every declared code is blank the answer is null, keeping "no locales" a single
            // case for callers.
            return codes.Count == 0 ? null : codes;
        }

        private static ContentRef ReferenceFor(string storeId, Guid itemId, string locale, int persistedVersion, out ContentBackend backend, out IContentBrowse browse)
        {
            backend = null;
            browse = null;
            if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale)) return null;
            backend = Stores?.Resolve(storeId);
            browse = backend?.Browse;
            // Both out values are reset together, so callers never see a backend without its
            // browse, or the reverse.
            if (backend == null || browse == null) { backend = null; browse = null; return null; }
            VersionSelector selector;
            // Versions below 1, including 0 and negatives, mean "current" rather than a persisted
            // version.
            if (persistedVersion < 1) selector = VersionSelector.Current;
            else
            {
                // A version the store cannot map fails the whole lookup instead of silently
                // reading the current version.
                try { selector = backend.Editable.SelectorForPersistedVersion(persistedVersion); }
                catch (Exception) { backend = null; browse = null; return null; }
            }
            return new ContentRef(storeId, itemId, locale, selector);
        }
    }

    /// <summary>One backend field as neutral seam input. <see cref="Name"/> stays the projected rendering
    /// label while <see cref="FieldId"/> is the stable contract identity behind descriptor attribution.
    /// The value is fully perspective-resolved.</summary>
    public sealed class IndexableField
    {
        // Text-search exclusion is resolved lazily, on first read.
        private readonly Func<bool> _excludedFromTextSearch;
        /// <summary>
        /// Caches the first answer, including false, so the delegate runs at most once per instance
        /// on a single thread; concurrent first reads may run it twice.
        /// </summary>
        private bool? _excludedFromTextSearchValue;
        public IndexableField(Guid? fieldId, string name, string typeName, string value, int storedOrder, Func<bool> excludedFromTextSearch = null)
        {
            FieldId = fieldId; Name = name; TypeName = typeName; Value = value; StoredOrder = storedOrder; _excludedFromTextSearch = excludedFromTextSearch;
        }

        public bool IsExcludedFromTextSearch
        {
            get
            {
                // With no delegate the field counts as not excluded.
                if (_excludedFromTextSearchValue == null) _excludedFromTextSearchValue = _excludedFromTextSearch != null && _excludedFromTextSearch();
                return _excludedFromTextSearchValue.GetValueOrDefault();
            }
        }
        public Guid? FieldId { get; }
        public string Name { get; }
        public string TypeName { get; }
        public string Value { get; }
        public int StoredOrder { get; }
    }
}
