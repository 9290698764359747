/*
 * Caches one content item's facts per store, item id, locale and version, and builds the editor's
 * item and field source models from them. Load reads through the StubRead delegate on a miss and
 * remembers the result, including a null one. Seed adds an entry from a stub the caller already
 * holds, but only while its key is still free. FromStub turns a stub into an Entry that holds a
 * descriptor and a type view, and type views are pooled so that entries of the same store, type
 * and locale share one instance. Describe, DescribeField and DescribeFieldValueFacts then work
 * from an Entry: they fill its lazy caches on first use and ask the policy, the browse backend and
 * the system-fields extension for everything else. One lock guards both dictionaries and the row
 * caches, while the store reads themselves run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Utils;
using Helper = Ixrovik.Helper;

namespace Ixrovik.Server.Content.EditorItems
{
    /// <summary>One item's content-tree facts, gathered once for the editor and re-served within a save.</summary>
    internal sealed class EditorItemFacts
    {
        /// <summary>
        /// The empty display value: empty raw text, none of own, standard or fallback set, and no
        /// canonical value. ValueOf and Displayed return it whenever there is no row or the row's
        /// origin holds no value.
        /// </summary>
        private static readonly Shown Nothing = new(string.Empty, false, false, false);

        /// <summary>
        /// The listing options RowsOf passes to the browse backend's FieldsOf. It asks for the
        /// item's own values in the order the store enumerates them, with native values included.
        /// ValueOf relies on this: for such rows it reads ownership from StoredOrder, not from an
        /// origin.
        /// </summary>
        private static readonly ContentFieldListing NativeListing = new(
            ContentFieldInheritance.OwnValuesOnly, ContentFieldOrder.AsStoreEnumerates, includeNativeValues: true);

        /// <summary>Reads the item one dispatch works on, exactly as the dispatch would: its read version, one content language.</summary>
        internal delegate (ContentStub? Stub, int Version)? StubRead(
            string storeId,
            Guid itemId,
            string locale,
            int version);

        /// <summary>
        /// Called by Load on a cache miss. A null result means the item is absent, and that absence
        /// is cached as well.
        /// </summary>
        private readonly StubRead _describe;
        /// <summary>
        /// Looked up per store id. A null extension means the entry gets no system rows, and
        /// SchemaOf has no system-field schema to fall back to.
        /// </summary>
        private readonly Func<string, ISystemFieldsExtension?> _systemFieldsOf;
        private readonly IContentStores _stores;
        private readonly IEditorItemPolicy _policy;
        /// <summary>
        /// A null provider list is replaced with an empty one, so PropertiesOf can always enumerate
        /// it.
        /// </summary>
        private readonly IEnumerable<IItemPropertyProvider> _properties;
        private readonly ITraceLog _trace;
        /// <summary>
        /// Optional. When it is null, DescribeMainItemId reports the owner's id without any read
        /// check.
        /// </summary>
        private readonly Func<ContentRef, bool>? _mayReadOwner;
        private readonly Func<string, IContentBrowse> _browseOf;
        private readonly Func<string, IContentTypes> _typesOf;
        /// <summary>
        /// Optional. When it is null, NativeIdentityOf returns null and the property listing never
        /// gains the native identity row.
        /// </summary>
        private readonly Func<string, Extensions.Identity.INativeIdentityExtension?>? _nativeIdentityOf;

        /// <summary>The property key the native identity is listed under.</summary>
        internal const string NativeIdPropertyKey = "nativeId";

        /// <summary>
        /// Guards _entries, _types, and each Entry's Browsed/BrowsedRead and
        /// SystemFields/SystemFieldsRead pairs. Store reads are made outside it.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// A null store id or locale is normalized to an empty string before it becomes part of the
        /// key. A null value is a remembered miss, not a missing key.
        /// </summary>
        private readonly Dictionary<(string Store, Guid Id, string Locale, int Version), Entry> _entries = new();
        /// <summary>
        /// Keyed by the locale FromStub passes, which is the item's reference locale and not the
        /// locale the type was read in. An invariant item is read at the store's default locale but
        /// pooled under its own reference locale.
        /// </summary>
        private readonly Dictionary<(string Store, string TypeKey, string Locale), ContentTypeView> _types = new();

        /// <summary>
        /// Every collaborator is required except the property providers, which fall back to an
        /// empty list, and the two optional delegates, mayReadOwner and nativeIdentityOf.
        /// </summary>
        private EditorItemFacts(
            StubRead describe,
            Func<string, ISystemFieldsExtension?> systemFieldsOf,
            IContentStores stores,
            IEditorItemPolicy policy,
            IEnumerable<IItemPropertyProvider> properties,
            ITraceLog trace,
            Func<ContentRef, bool>? mayReadOwner,
            Func<string, IContentBrowse> browseOf,
            Func<string, IContentTypes> typesOf,
            Func<string, Extensions.Identity.INativeIdentityExtension?>? nativeIdentityOf)
        {
            _describe = describe ?? throw new ArgumentNullException(nameof(describe));
            _systemFieldsOf = systemFieldsOf ?? throw new ArgumentNullException(nameof(systemFieldsOf));
            _stores = stores ?? throw new ArgumentNullException(nameof(stores));
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
            _properties = properties ?? Enumerable.Empty<IItemPropertyProvider>();
            _trace = trace ?? throw new ArgumentNullException(nameof(trace));
            _mayReadOwner = mayReadOwner;
            _browseOf = browseOf ?? throw new ArgumentNullException(nameof(browseOf));
            _typesOf = typesOf ?? throw new ArgumentNullException(nameof(typesOf));
            _nativeIdentityOf = nativeIdentityOf;
        }

        /// <summary>
        /// The in-request overlay: one dispatch's own reads, which a save's later queries re-serve
        /// so an edit does not read the store again for what it just read or wrote.
        /// </summary>
        internal static EditorItemFacts OverContract(
            StubRead describe,
            Func<string, ISystemFieldsExtension?> systemFieldsOf,
            IContentStores stores,
            IEditorItemPolicy policy,
            IEnumerable<IItemPropertyProvider> properties,
            ITraceLog trace,
            Func<ContentRef, bool>? mayReadOwner,
            Func<string, IContentBrowse> browseOf,
            Func<string, IContentTypes> typesOf,
            Func<string, Extensions.Identity.INativeIdentityExtension?>? nativeIdentityOf = null)
        {
            // The constructor is private, so this factory is the only way to build an instance.
            // Leaving nativeIdentityOf at its default of null keeps the native identity out of
            // every property listing.
            return new EditorItemFacts(describe, systemFieldsOf, stores, policy, properties, trace, mayReadOwner, browseOf, typesOf, nativeIdentityOf);
        }

        /// <summary>One item's facts, read at most once — a miss is remembered too, as the absence an item is.</summary>
        internal Entry? Load(string storeId, Guid itemId, string locale, int version)
        {
            // Null and empty store ids or locales map to the same key. This is the same
            // normalization Seed uses, so both methods address one slot.
            var key = (storeId ?? string.Empty, itemId, locale ?? string.Empty, version);
            // Only the lookup is locked. The delegate read below runs unlocked, so other lookups
            // are not held up behind a slow read.
            lock (_gate)
            {
                // A cached null also comes back through here, because TryGetValue succeeds with a
                // null value. An item already found absent is not read again.
                if (_entries.TryGetValue(key, out var entry))
                {
                    return entry;
                }
            }

            var read = _describe(storeId ?? string.Empty, itemId, locale ?? string.Empty, version);
            // The entry is built with the version the read reports, but it is stored under the
            // requested key. If the two differ, the descriptor's Version is the reported one.
            Entry? loaded = read is { } found
                ? FromStub(found.Stub!, found.Version)
                : null;

            // A concurrent read may have won the race; either is a faithful read of one instant.
            lock (_gate)
            {
                // The indexer overwrites any entry a concurrent Load or Seed stored after the
                // first lock was released.
                _entries[key] = loaded;
            }

            return loaded;
        }

        /// <summary>
        /// Keeps what a dispatch just read of an item it had not asked a question of directly. Facts are
        /// never re-seeded once present.
        /// </summary>
        internal void Seed(string storeId, Guid itemId, string locale, int version, ContentStub stub, int number)
        {
            // Only a stub of the very item, store and version the key names is kept.
            if (stub is null || number != version || stub.Reference.ItemId != itemId
                || !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal))
            {
                // The locale is not compared with the stub's, so the caller's locale alone decides
                // which key the stub is stored under.
                return;
            }

            // The same normalization as in Load, so a seeded entry is found by a later Load with
            // the same arguments.
            var key = (storeId ?? string.Empty, itemId, locale ?? string.Empty, version);
            lock (_gate)
            {
                // Any present key is left alone, including a remembered miss. Seeding cannot turn
                // an absence into an item.
                if (_entries.ContainsKey(key))
                {
                    return;
                }
            }

            // Built outside the lock, because FromStub reads type facts through the store.
            var entry = FromStub(stub, number);

            lock (_gate)
            {
                // TryAdd keeps whatever a concurrent Load or Seed inserted between the two locks.
                // This differs from Load, whose indexer replaces it.
                _entries.TryAdd(key, entry);
            }
        }

        /// <summary>
        /// Builds the cached Entry: it reads the item's type view once and maps the stub onto the
        /// descriptor the policy and the models use.
        /// </summary>
        private Entry FromStub(ContentStub stub, int version)
        {
            var reference = stub.Reference;
            var storeId = reference.StoreId;
            var invariant = ContentLocales.IsInvariant(reference.Locale);
            // Called for every stub. A null reader simply leaves the entry untyped.
            var typeReader = _typesOf(storeId);

            // A language-independent item carries no read locale; its fields are read in the store's own.
            var typeLocale = invariant ? DefaultLocaleOf(storeId) : reference.Locale;
            // The type is read at VersionSelector.Current whatever version the entry holds. It is
            // then routed through Shared so that entries of the same type reuse one view.
            ContentTypeView? type = null;
            // With no type reader, or an invariant item in a store with no default locale, the
            // type stays null. The entry is then untyped, and SchemaOf returns null for each of
            // its fields.
            if (typeReader is not null && !string.IsNullOrEmpty(typeLocale))
            {
                type = Shared(
                    typeReader.DescribeTypeOf(new ContentRef(storeId, reference.ItemId, typeLocale, VersionSelector.Current)),
                    reference.Locale);
            }

            // A blank display name falls back to the stub name, and a null place becomes an empty
            // path. An invariant item carries an empty language. The type id is parsed from the
            // type view's TypeKey, so a key that is not a Guid gives Guid.Empty. A missing parent
            // also gives Guid.Empty.
            var descriptor = new ContentItemDescriptor(
                reference.ItemId,
                stub.Name,
                string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
                stub.Place ?? string.Empty,
                storeId,
                invariant ? string.Empty : reference.Locale,
                version,
                type is not null && Guid.TryParse(type.TypeKey, out var typeId) ? typeId : Guid.Empty,
                stub.Schema.DisplayName,
                stub.Parent?.ItemId ?? Guid.Empty,
                stub.HasChildren,
                stub.IsMediaItem)
            {
                TypeKey = stub.Type,
                BranchId = Guid.Empty,
                IsEmbeddedItem = false,
                NativeId = reference.NativeId
            };

            // The typed flag is exactly whether a type view was obtained, so a typed entry has a
            // non-null Type.
            return new Entry(stub, descriptor, type is not null, type);
        }

        /// <summary>The one read of a store's type facts for a locale, whatever read introduced them.</summary>
        private ContentTypeView? Shared(ContentTypeView? type, string locale)
        {
            // A failed or absent type read is passed through as null and never pooled.
            if (type is null)
            {
                return null;
            }

            lock (_gate)
            {
                // The first view stored for a store, type key and locale wins. Each later read of
                // the same type is dropped in favour of that first view.
                var key = (type.StoreId, type.TypeKey, locale);
                if (_types.TryGetValue(key, out var shared))
                {
                    return shared;
                }

                _types[key] = type;
                return type;
            }
        }

        /// <summary>The item's provider-decided state, over the facts it was read from.</summary>
        public EditorItemStateModel DescribeState(Entry entry)
        {
            // Only delegates. It exists so callers outside this class can reach the same state
            // computation that Describe uses.
            return StateOf(entry);
        }

        private EditorItemStateModel StateOf(Entry entry)
        {
            // A contract policy is asked with the descriptor this class already built. Any other
            // policy receives a component reference rebuilt from that descriptor on every call.
            return _policy is ContractEditorItemPolicy contract
                ? contract.StateOf(entry.Descriptor)
                : _policy.GetState(entry.Reference());
        }

        /// <summary>
        /// Same dispatch as StateOf. Describe only reaches this method when security info is
        /// requested.
        /// </summary>
        private EditorItemSecurityModel SecurityOf(Entry entry)
        {
            return _policy is ContractEditorItemPolicy contract
                ? contract.SecurityOf(entry.Descriptor)
                : _policy.GetSecurity(entry.Reference());
        }

        /// <summary>
        /// Same dispatch as StateOf. This one is called on every Describe, whatever the request
        /// asks for.
        /// </summary>
        private bool HasLayoutOf(Entry entry)
        {
            return _policy is ContractEditorItemPolicy contract
                ? contract.HasLayout(entry.Descriptor)
                : _policy.HasLayout(entry.Reference());
        }

        /// <summary>The item's source model — against one read, so its fields, ids and facts carry a single instant.</summary>
        public EditorItemSourceModel Describe(
            Entry entry,
            EditorItemSourceRequest request,
            EditingView? view = null)
        {
            // Both the entry and the request are required. The view is optional and only changes
            // where field rows come from.
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentNullException.ThrowIfNull(request);
            var item = entry.Descriptor;
            var stub = entry.Stub;

            // TemplateId is set to Guid.Empty and the caption comes from TypeNameOf. PathIsAddress
            // is null when the place is absent or is an address, and false otherwise; true is
            // never set. IdPath and Versions are cached on the entry, while icon, main item and
            // properties are read again on each call. State is computed only when requested, and
            // otherwise an empty model is returned.
            var model = new EditorItemSourceModel
            {
                Id = item.Id,
                Name = item.Name,
                TemplateId = Guid.Empty,
                TypeKey = entry.Stub.Type,
                TemplateName = TypeNameOf(entry),
                Language = item.LanguageName,
                Version = item.Version,
                Versions = VersionsOf(entry),
                Path = item.Path,
                PathIsAddress = stub.Place is null || stub.PlaceIsAddress ? null : false,
                IdPath = IdPathOf(entry),
                Database = item.StoreId,
                ParentId = item.ParentId,
                MainItemId = DescribeMainItemId(item),
                HasChildren = item.HasChildren,
                HasLayout = HasLayoutOf(entry),
                IconPath = IconOf(entry),
                IsImageMedia = Helper.IsImageMediaItem(stub),
                State = request.IncludeState ? StateOf(entry) : new EditorItemStateModel(),
                CustomProperties = PropertiesOf(entry)
            };

            // Security is left unset, not filled with an empty model, when it was not requested.
            if (request.IncludeSecurityInfo)
            {
                model.Security = SecurityOf(entry);
            }

            if (request.IncludeFields)
            {
                // The declared ids, in the type's order, each listed once. An untyped entry has
                // none, so it yields an empty field list.
                var ids = FieldIdsOf(entry);
                // With explicit ids, the caller's order and duplicates are kept but undeclared ids
                // are dropped. For example, a type declaring A and B, asked for B, X, B, yields B,
                // B.
                var requested = request.FieldIds is null
                    ? ids
                    : request.FieldIds.Where(new HashSet<Guid>(ids).Contains);

                // Rows are fetched once and shared by every field below. A supplied view replaces
                // the store read and is not cached on the entry.
                var rows = RowsOf(entry, view);
                model.Fields = requested.Select(fieldId => DescribeField(entry, fieldId, rows)).ToList();
            }

            return model;
        }

        /// <summary>The item's property listing — its own listing, and the native identity under a key it cannot collide with.</summary>
        private IReadOnlyList<EditorItemPropertyModel> PropertiesOf(Entry entry)
        {
            // The providers' own listing. The native identity is added to it only when one can be
            // read.
            var properties = Ixrovik.EditorModel.EditorItemProperties.Read<EditorItemFacts>(entry.Reference(), _properties, _trace);
            var nativeId = NativeIdentityOf(entry);
            if (nativeId is null)
            {
                // With no native identity, the providers' listing is returned unchanged, reserved
                // key included.
                return properties;
            }

            // A provider's own row under the reserved key is dropped in favour of the identity.
            var listing = new List<EditorItemPropertyModel>(properties.Count + 1)
            {
                new()
                {
                    // The link address and label are filled only when the identity names an app.
                    // Otherwise both stay null.
                    Key = NativeIdPropertyKey,
                    Label = nativeId.Label,
                    Value = nativeId.Value,
                    LinkUrl = nativeId.App?.Address.AbsoluteUri,
                    LinkLabel = nativeId.App?.Label
                }
            };

            // The identity row comes first, and provider rows under the same key are removed. For
            // example, providers giving nativeId and title yield the identity row followed by
            // title.
            listing.AddRange(properties.Where(property =>
                !string.Equals(property.Key, NativeIdPropertyKey, StringComparison.Ordinal)));
            return listing;
        }

        private Extensions.Identity.NativeIdentity? NativeIdentityOf(Entry entry)
        {
            // No identity extension delegate means no identity row, without any store lookup.
            if (_nativeIdentityOf is null)
            {
                return null;
            }

            // A failing extension is logged as a warning and treated as no identity, so the
            // property listing still renders. Disposal and cancellation are not caught.
            try
            {
                return _nativeIdentityOf(entry.Descriptor.StoreId)?.NativeIdentityOf(entry.Stub);
            }
            catch (Exception ex) when (ex is not ObjectDisposedException and not OperationCanceledException)
            {
                _trace.Warn<EditorItemFacts>($"The store's native identity of {entry.Descriptor.Id} could not be read: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>One field in full, as the dispatch describes it, from the item's own facts.</summary>
        public EditorFieldSourceModel DescribeField(Entry entry, Guid fieldId)
        {
            // Rows come from the entry's cached store read, never from a view, so a field
            // described alone sees stored values.
            return DescribeField(entry, fieldId, RowsOf(entry, null));
        }

        /// <summary>One field in full, against field rows already read.</summary>
        private EditorFieldSourceModel DescribeField(Entry entry, Guid fieldId, FieldRows? rows)
        {
            // An entry is required, but rows may be null when the store has no browse backend. In
            // that case every content field shows the empty value.
            ArgumentNullException.ThrowIfNull(entry);
            var schema = SchemaOf(entry, fieldId);
            // An unknown field has an empty name. The name decides below whether the field is
            // treated as a content field or a system field.
            var name = schema?.Name ?? string.Empty;
            var shown = ValueOf(entry, fieldId, name, rows);

            // FallbackChain is always empty here. HasValue, IsStandardValue and IsFallback come
            // from the origin mapping in ValueOf. CanWrite is the entry's cached answer, computed
            // by the first field that asks.
            return new EditorFieldSourceModel
            {
                Id = fieldId,
                Item = ToReference(entry),
                Reference = new EditorFieldReference { Item = entry.Reference(), Id = fieldId },
                Name = name,
                DisplayName = string.IsNullOrEmpty(schema?.DisplayName) ? name : schema.DisplayName,
                ShortDescription = schema?.Help ?? string.Empty,
                TypeKey = schema?.TypeKey ?? string.Empty,
                Kind = schema?.Kind ?? ContentFieldKind.Text,
                NativeType = schema?.NativeType ?? string.Empty,
                Source = schema?.Source ?? string.Empty,
                SortOrder = schema?.SortOrder ?? 0,
                SectionSortOrder = schema?.SectionSortOrder ?? 0,
                Section = schema?.Section ?? string.Empty,
                IsFallback = shown.Fallback,
                HasValue = shown.Own,
                FallbackChain = Array.Empty<EditorFieldFallbackLinkModel>(),
                IsShared = schema?.Shared ?? false,
                IsUnversioned = schema?.Unversioned ?? false,
                AllowedValues = schema?.AllowedValues,
                AllowsEmpty = schema?.AllowsEmpty ?? false,
                LinkTargets = schema?.LinkTargets,
                LinkParts = schema?.LinkParts,
                IsStandardValue = shown.Standard,
                RawValue = shown.Raw,
                CanonicalValue = shown.Canonical,
                CanWrite = CanWrite(entry, fieldId),
                ReferenceTargets = ReferenceTargetsOf(entry, fieldId, name, rows),
                MediaTarget = MediaTargetOf(entry, fieldId, name, rows),
                ReferenceTarget = ReferenceTargetOf(entry, fieldId, name, rows)
            };
        }

        /// <summary>
        /// A field's value facts for the mutation pipeline's pre-mutation guards: its schema, its stored
        /// value and its reference targets, without display or permission facts.
        /// </summary>
        public EditorFieldSourceModel DescribeFieldValueFacts(Entry entry, Guid fieldId)
        {
            // Leaves out display name, help, section, ordering, fallback flags and CanWrite. This
            // keeps the policy out of the guard path.
            ArgumentNullException.ThrowIfNull(entry);
            var schema = SchemaOf(entry, fieldId);
            var name = schema?.Name ?? string.Empty;
            // Always the entry's stored rows, cached after the first read. A save's view is never
            // consulted here.
            var rows = RowsOf(entry, null);
            var shown = ValueOf(entry, fieldId, name, rows);

            return new EditorFieldSourceModel
            {
                Id = fieldId,
                Item = ToReference(entry),
                Reference = new EditorFieldReference { Item = entry.Reference(), Id = fieldId },
                Name = name,
                TypeKey = schema?.TypeKey ?? string.Empty,
                Kind = schema?.Kind ?? ContentFieldKind.Text,
                NativeType = schema?.NativeType ?? string.Empty,
                Source = schema?.Source ?? string.Empty,
                LinkParts = schema?.LinkParts,
                RawValue = shown.Raw,
                CanonicalValue = shown.Canonical,
                ReferenceTargets = ReferenceTargetsOf(entry, fieldId, name, rows),
                MediaTarget = MediaTargetOf(entry, fieldId, name, rows),
                ReferenceTarget = ReferenceTargetOf(entry, fieldId, name, rows)
            };
        }

        /// <summary>
        /// A field's reference targets — the items it selects, in stored order; <c>null</c> when the
        /// field holds none.
        /// </summary>
        private IReadOnlyList<Guid?>? ReferenceTargetsOf(Entry entry, Guid fieldId, string name, FieldRows? rows)
        {
            // Only content fields can hold reference lists. System fields get null here.
            if (!Naming.ContentFieldNames.IsContentField(name))
            {
                return null;
            }

            // Rows are looked up by id first, then by name for rows that carry no field id.
            var row = rows?.Of(fieldId, name);
            if (row is null
                || row.Kind != ContentFieldKind.ReferenceList
                || !FieldSerializers.CanonicalFieldValues.TryParseReferenceList(row.CanonicalValue, out var references))
            {
                // A missing row, another kind, or a value that does not parse all give null rather
                // than an empty list.
                return null;
            }

            var browse = BrowseOf(entry.Descriptor.StoreId);
            if (browse is null)
            {
                // Without a browse backend nothing resolves.
                return null;
            }

            // References resolve in the item's own read locale.
            var locale = entry.Stub.Reference.Locale;
            // One slot per stored reference, kept in order, so positions match the stored list.
            var targets = new List<Guid?>(references.Count);
            foreach (var reference in references)
            {
                try
                {
                    var resolved = browse.ResolveReference(reference, locale);
                    // A reference that resolves into another store counts as unresolved. For
                    // example, three references whose second one does not resolve yield the first
                    // id, null, then the third id.
                    targets.Add(resolved is not null && string.Equals(resolved.StoreId, entry.Descriptor.StoreId, StringComparison.Ordinal)
                        ? resolved.ItemId
                        : null);
                }
                catch (Exception ex) when (ex is not ObjectDisposedException and not OperationCanceledException)
                {
                    // The reference names an item the store no longer resolves: it stays an absent entry.
                    targets.Add(null);
                }
            }

            return targets;
        }

        /// <summary>
        /// A field's image / attachment asset id, resolved from its reference value — <c>null</c>
        /// for a store-agnostic or absent reference, or one the store no longer resolves.
        /// </summary>
        private Guid? MediaTargetOf(Entry entry, Guid fieldId, string name, FieldRows? rows)
        {
            // As in ReferenceTargetsOf, a field that is not a content field never names a media
            // asset.
            if (!Naming.ContentFieldNames.IsContentField(name))
            {
                return null;
            }

            var row = rows?.Of(fieldId, name);
            // An attachment row is tried first. Only when it is not an attachment, or fails to
            // parse, is the row tried as an image.
            if (row is not null
                && row.Kind == ContentFieldKind.Attachment
                && FieldSerializers.CanonicalFieldValues.TryParseAttachment(row.CanonicalValue, out var attachment)
                && attachment is not null)
            {
                return TargetOf(entry, attachment);
            }

            if (row is not null
                && row.Kind == ContentFieldKind.Image
                && FieldSerializers.CanonicalFieldValues.TryParseImage(row.CanonicalValue, out var image))
            {
                // An image without an asset reference, such as one with a missing asset, gives
                // null.
                var imageReference = image?.Asset;
                if (imageReference is not null)
                {
                    return TargetOf(entry, imageReference);
                }
            }

            return null;
        }

        /// <summary>
        /// A link/file field's target — the referenced item's id, <c>null</c> for an external
        /// URL or for a target the store no longer resolves.
        /// </summary>
        private Guid? ReferenceTargetOf(Entry entry, Guid fieldId, string name, FieldRows? rows)
        {
            // Non-content fields have no link targets.
            if (!Naming.ContentFieldNames.IsContentField(name))
            {
                return null;
            }

            var row = rows?.Of(fieldId, name);

            // A link names its target inside the canonical row; a file's row is the reference
            // itself. An external URL names no store reference at all.
            ContentReferenceValue? reference = null;
            // A link row is parsed as a link and its inner reference taken. A link that parses but
            // carries no reference stays null, as with an external URL.
            if (row is not null
                && row.Kind == ContentFieldKind.Link
                && FieldSerializers.CanonicalFieldValues.TryParseLink(row.CanonicalValue, out var link))
            {
                reference = link?.Reference;
            }
            else if (row is not null
                && row.Kind == ContentFieldKind.Attachment
                && ContentReferenceValue.TryParse(row.CanonicalValue, out var file)
                && file is not null)
            {
                reference = file;
            }

            // Every target, link or file, goes through the same store check and resolution.
            return reference is null ? null : TargetOf(entry, reference);
        }

        /// <summary>A stored reference's target item, resolved through the item's own store.</summary>
        private Guid? TargetOf(Entry entry, ContentReferenceValue reference)
        {
            // The store names are compared ordinally, so they must match the item's store id
            // exactly.
            if (!string.Equals(reference.Store, entry.Descriptor.StoreId, StringComparison.Ordinal))
            {
                // A reference into another store is not resolved here.
                return null;
            }

            // A store without a browse backend cannot resolve anything.
            var browse = BrowseOf(entry.Descriptor.StoreId);
            if (browse is null)
            {
                return null;
            }

            try
            {
                // Resolved in the item's read locale. A result from another store is discarded, as
                // in ReferenceTargetsOf.
                var resolved = browse.ResolveReference(reference, entry.Stub.Reference.Locale);
                return resolved is not null
                    && string.Equals(resolved.StoreId, entry.Descriptor.StoreId, StringComparison.Ordinal)
                        ? resolved.ItemId
                        : null;
            }
            catch (Exception ex) when (ex is not ObjectDisposedException and not OperationCanceledException)
            {
                // A failed resolution reads as an unresolved target, while disposal and
                // cancellation still propagate.
                return null;
            }
        }

        /// <summary>The item's own field rows, read once — or the view's, when a save just served one.</summary>
        private FieldRows? RowsOf(Entry entry, EditingView? view)
        {
            // A view's rows take precedence and are rebuilt on each call, because they belong to
            // that save and not to the entry.
            if (view is not null)
            {
                return new FieldRows(view.Fields, fromView: true);
            }

            lock (_gate)
            {
                // BrowsedRead is tracked apart from Browsed, so a null result is remembered and
                // not re-read.
                if (entry.BrowsedRead)
                {
                    return entry.Browsed;
                }
            }

            FieldRows? read = null;
            // No browse backend, or no rows, leaves the result null, and that null is cached like
            // any other result.
            var rows = BrowseOf(entry.Descriptor.StoreId)?.FieldsOf(entry.Stub.Reference, NativeListing);
            if (rows is not null)
            {
                read = new FieldRows(rows, fromView: false);
            }

            lock (_gate)
            {
                // Set last, after the unlocked read. Two racing callers each store their own read,
                // and the last one to store it wins.
                entry.Browsed = read;
                entry.BrowsedRead = true;
            }

            return read;
        }

        /// <summary>
        /// A field's own value and origin: the item's row for a content field, its system rows'
        /// for a system field's.
        /// </summary>
        private Shown ValueOf(Entry entry, Guid fieldId, string name, FieldRows? rows)
        {
            // A name that is not a content field is looked up in the item's system rows instead of
            // its field rows.
            if (!Naming.ContentFieldNames.IsContentField(name))
            {
                var systemRow = SystemRowsOf(entry)?.Of(fieldId, name);
                if (systemRow is null)
                {
                    return Nothing;
                }

                // System rows carry their own origin, so they go through the same origin mapping
                // as view rows.
                return Displayed(systemRow.NativeValue, systemRow.Origin, systemRow.CanonicalValue);
            }

            var row = rows?.Of(fieldId, name);
            if (row is null)
            {
                // An unknown field, or a store without browse rows, shows the empty value.
                return Nothing;     // the item stores nothing, and there is nothing to fall back to
            }

            // A null native value is shown as empty text. The own flag below still distinguishes
            // stored from unstored values.
            var raw = row.NativeValue ?? string.Empty;
            // Store rows carry no origin. A row counts as the item's own exactly when the store
            // gave it a stored position, and it is never marked standard or fallback.
            if (!rows!.FromView)
            {
                return new Shown(raw, row.StoredOrder.HasValue, false, false, row.CanonicalValue);
            }

            // View rows normally carry an origin. One without an origin falls back to whether it
            // holds a value at all.
            if (row.Origin is not { } origin)
            {
                // Rows without an origin: a valued row stands as the item's own.
                return new Shown(raw, row.NativeValue is not null, false, false, row.CanonicalValue);
            }

            return Displayed(row.NativeValue, origin, row.CanonicalValue);
        }

        /// <summary>
        /// Maps an origin onto the display flags. Own sets own. TypeDefault sets standard.
        /// OtherLocale and CloneSource set fallback. Any other origin returns Nothing, which drops
        /// the canonical value as well.
        /// </summary>
        private static Shown Displayed(
            string? nativeValue,
            FieldValueOrigin origin,
            string? canonicalValue) =>
            origin switch
            {
                FieldValueOrigin.Own => new Shown(nativeValue ?? string.Empty, true, false, false, canonicalValue),
                FieldValueOrigin.TypeDefault => new Shown(nativeValue ?? string.Empty, false, true, false, canonicalValue),
                FieldValueOrigin.OtherLocale or FieldValueOrigin.CloneSource => new Shown(nativeValue ?? string.Empty, false, false, true, canonicalValue),
                _ => Nothing        // not stored: holds no value
            };

        /// <summary>The item's system rows, read once through the store's system-fields extension.</summary>
        private SystemRows? SystemRowsOf(Entry entry)
        {
            lock (_gate)
            {
                // SystemFieldsRead is kept apart from SystemFields so an absent extension is
                // remembered and not looked up again.
                if (entry.SystemFieldsRead)
                {
                    return entry.SystemFields;
                }
            }

            var reference = entry.Stub.Reference;
            // Read at the stub's own reference, which carries its locale and version.
            var read = _systemFieldsOf(reference.StoreId)?.SystemFieldsOf(reference);
            // Rows are indexed once here, so repeated field lookups do not re-scan the list.
            var rows = read is null ? null : new SystemRows(read);

            lock (_gate)
            {
                // Stored after the unlocked read, in the same way as the browsed rows in RowsOf.
                entry.SystemFields = rows;
                entry.SystemFieldsRead = true;
            }

            return rows;
        }

        /// <summary>The field's schema from the item's type, falling back to the store's system fields' schema.</summary>
        private FieldSchema? SchemaOf(Entry entry, Guid fieldId)
        {
            // An untyped entry returns null even for system fields. The system-field schema
            // fallback below is reached only for typed entries.
            if (!entry.Typed)
            {
                return null;
            }

            // The type's own declaration wins, and the store's system-field schema is only
            // consulted when the type does not declare the field.
            var schema = entry.Type?.Field(fieldId)
                ?? _systemFieldsOf(entry.Stub.Reference.StoreId)?.SchemaOf(fieldId);
            // Both sources are mapped into one record, so callers need not know which one the
            // field came from.
            return schema is null ? null : FromType(schema);
        }

        /// <summary>
        /// Flattens a type field view into the record. A missing lookup source, section or order
        /// becomes empty or zero, and help stays nullable.
        /// </summary>
        private static FieldSchema FromType(ContentTypeFieldView field) =>
            new(
                field.Name,
                field.DisplayName,
                field.TypeKey,
                field.Kind,
                field.NativeType,
                field.LookupSource ?? string.Empty,
                field.Presentation?.Section ?? string.Empty,
                field.Presentation?.SectionOrder ?? 0,
                field.Presentation?.SortOrder ?? 0,
                field.IsShared,
                field.IsUnversioned,
                field.Presentation?.Help)
            {
                AllowedValues = field.AllowedValues?.Where(value => value.Length > 0).ToArray(),

                // Only an optional choice may be left empty; a required field may not.
                AllowsEmpty = field.AllowedValues is not null && field.Validation?.Required != true,
                LinkTargets = field.LinkTargets,
                LinkParts = field.LinkParts
            };

        /// <summary>Every field id the item's type declares, in order, each once.</summary>
        private static IReadOnlyList<Guid> FieldIdsOf(Entry entry)
        {
            // Cached on first use. The list is built from the type view, which does not change for
            // the entry.
            if (entry.FieldIds is not null)
            {
                return entry.FieldIds;
            }

            // A field id the type lists twice keeps its first position. For example, A, B, A
            // yields A, B.
            var seen = new HashSet<Guid>();
            var ids = new List<Guid>();

            // An untyped entry yields an empty list, and that empty list is cached too.
            foreach (var field in entry.Type?.Fields ?? Array.Empty<ContentTypeFieldView>())
            {
                if (seen.Add(field.FieldId))
                {
                    ids.Add(field.FieldId);
                }
            }

            return entry.FieldIds = ids;
        }

        /// <summary>The item type's name for the header caption: the type's own name, else the descriptor's template name.</summary>
        private static string? TypeNameOf(Entry entry)
        {
            // A typed entry uses its type's name, even when that name is empty.
            if (entry.Type is not null)
            {
                return entry.Type.Name;
            }

            // Without a type view, a blank template name on the descriptor becomes null, not an
            // empty string.
            return string.IsNullOrEmpty(entry.Descriptor.TemplateName) ? null : entry.Descriptor.TemplateName;
        }

        private bool CanWrite(Entry entry, Guid fieldId)
        {
            // The answer is one per entry. Whichever field asks first decides it, and the same
            // value is returned for every other field of the entry.
            if (entry.CanWrite is { } cached)
            {
                return cached;
            }

            // A contract policy is asked about the item as a whole. Any other policy is asked
            // about the first field that triggers this call.
            var allowed = _policy is ContractEditorItemPolicy contract
                ? contract.CanWrite(entry.Descriptor)
                : _policy.CanWriteField(entry.Reference(), fieldId);
            entry.CanWrite = allowed;
            return allowed;
        }

        /// <summary>The item's path in ids — its ancestors' ids then its own, each in the <c>{guid}</c> form.</summary>
        private string IdPathOf(Entry entry)
        {
            // Cached on first use. Ancestors are read only once per entry.
            if (entry.IdPath is not null)
            {
                return entry.IdPath;
            }

            var browse = BrowseOf(entry.Descriptor.StoreId);
            var ancestors = browse?.Ancestors(entry.Stub.Reference);
            // Ancestors are joined in the order Ancestors returns them. No backend, or no
            // ancestors, leaves only the item's own id.
            var segments = (ancestors ?? Array.Empty<ContentStub>()).Select(ancestor => ContentIdFormat.Braced(ancestor.Reference.ItemId)).ToList();
            segments.Add(ContentIdFormat.Braced(entry.Descriptor.Id));

            // For example, ancestors P and Q give "/{P}/{Q}/{self}", and a root item gives
            // "/{self}".
            return entry.IdPath = "/" + string.Join("/", segments);
        }

        /// <summary>How many versions the item has in the read language — none under a backend that does not version.</summary>
        private int VersionsOf(Entry entry)
        {
            // Cached on first use, zero included, so stores that do not version are resolved only
            // once.
            if (entry.Versions is { } cached)
            {
                return cached;
            }

            var item = entry.Descriptor;
            ContentBackend? store;
            try
            {
                // Any resolution failure except cancellation is treated as an unknown store. That
                // gives zero versions and does not fail the model.
                store = _stores.Resolve(item.StoreId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                store = null;
            }

            // A store that does not version, an unknown store, or an invariant item (empty
            // language) reports zero.
            if (store is null || store.Versioning != ContentVersioning.Versioned || string.IsNullOrWhiteSpace(item.LanguageName))
            {
                entry.Versions = 0;
                return 0;
            }

            // Counts the versions listed for the current reference in the item's language. A null
            // listing counts as zero.
            var versions = BrowseOf(item.StoreId)?.VersionsOf(
                new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current), item.LanguageName);
            entry.Versions = versions?.Count ?? 0;
            return entry.Versions.Value;
        }

        /// <summary>The item's presentation icon path, or empty when its store has none.</summary>
        private string IconOf(Entry entry)
        {
            // Without a browse backend there is nothing to ask for a presentation.
            var browse = BrowseOf(entry.Descriptor.StoreId);
            if (browse is null)
            {
                return string.Empty;
            }

            // The icon is read at the coordinate CoordinateOf builds. A missing coordinate,
            // presentation or icon all give an empty path.
            return CoordinateOf(entry.Descriptor) is { } reference
                ? browse.PresentationOf(reference)?.Icon ?? string.Empty
                : string.Empty;
        }

        private IContentBrowse? BrowseOf(string storeId)
        {
            // Callers treat a null result as a store without a browse backend.
            return _browseOf(storeId);
        }

        /// <summary>A store's language its versionless items store their fields in, or null when it has none to name.</summary>
        private string? DefaultLocaleOf(string storeId)
        {
            try
            {
                // Used only for invariant items' type reads in FromStub. A failure to resolve the
                // store means no locale, and so an untyped entry.
                return _stores.Resolve(storeId)?.DefaultLocale;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return null;
            }
        }

        private ContentRef? CoordinateOf(ContentItemDescriptor item)
        {
            // A blank store id or an empty item id gives no coordinate, and the store is never
            // consulted.
            var store = string.IsNullOrWhiteSpace(item.StoreId) || item.Id == Guid.Empty
                ? null
                : _stores.Resolve(item.StoreId);
            if (store is null)
            {
                return null;
            }

            // An invariant item takes the store's default locale.
            var locale = string.IsNullOrWhiteSpace(item.LanguageName)
                ? store.DefaultLocale
                : item.LanguageName;
            // A missing locale, or the literal "*", gives no coordinate.
            if (string.IsNullOrWhiteSpace(locale) || locale == "*")
            {
                return null;
            }

            try
            {
                // A positive version is mapped through the store's editable selector. Zero or
                // negative selects the current version.
                var selector = item.Version > 0
                    ? store.Editable.SelectorForPersistedVersion(item.Version)
                    : VersionSelector.Current;
                return new ContentRef(item.StoreId, item.Id, locale, selector);
            }
            catch (ArgumentException)
            {
                // A version the store's selector rejects with an ArgumentException means there is
                // no coordinate, rather than an error.
                return null;
            }
        }

        /// <summary>The owning item of an embedded or shared sub-item, when it is not the item itself.</summary>
        private Guid? DescribeMainItemId(ContentItemDescriptor item)
        {
            // Ownership is decided by PublishingOwners. Its result is used only when it names
            // another item.
            var owner = PublishingOwners.Of(_stores, item, _browseOf);
            if (owner is null || owner.ItemId == item.Id)
            {
                return null;
            }

            // When a read check is supplied and the owner fails it, the owner's id is withheld.
            if (_mayReadOwner is not null && !_mayReadOwner(owner))
            {
                return null;
            }

            return owner.ItemId;
        }

        /// <summary>
        /// Id uses Guid.ToString() in its default unbraced form, unlike the braced segments of
        /// IdPath.
        /// </summary>
        private static EditorFieldItemReferenceModel ToReference(Entry entry)
        {
            return new EditorFieldItemReferenceModel
            {
                Id = entry.Descriptor.Id.ToString(),
                Language = entry.Descriptor.LanguageName,
                Version = entry.Descriptor.Version,
                Database = entry.Descriptor.StoreId
            };
        }

        /// <summary>
        /// One item's cached facts. Stub, Descriptor, Typed and Type are fixed at construction; the
        /// rest are filled lazily by the describing methods.
        /// </summary>
        internal sealed class Entry
        {
            internal Entry(ContentStub stub, ContentItemDescriptor descriptor, bool typed, ContentTypeView? type)
            {
                Stub = stub;
                Descriptor = descriptor;
                Typed = typed;
                Type = type;
            }

            internal ContentStub Stub { get; }

            internal ContentItemDescriptor Descriptor { get; }

            internal bool Typed { get; }

            internal ContentTypeView? Type { get; }

            /// <summary>
            /// Null until CanWrite first runs for the entry.
            /// </summary>
            internal bool? CanWrite { get; set; }

            /// <summary>
            /// Null until FieldIdsOf runs. After that it may be an empty list.
            /// </summary>
            internal IReadOnlyList<Guid>? FieldIds { get; set; }

            /// <summary>
            /// Null until IdPathOf first builds the path.
            /// </summary>
            internal string? IdPath { get; set; }

            /// <summary>
            /// Null until VersionsOf runs. Zero is a cached answer, not "unknown".
            /// </summary>
            internal int? Versions { get; set; }

            /// <summary>
            /// Null both before the read and after a read that found nothing, so BrowsedRead tells
            /// the two apart.
            /// </summary>
            internal FieldRows? Browsed { get; set; }

            internal bool BrowsedRead { get; set; }

            /// <summary>
            /// Null both before the read and after a read that found nothing, so SystemFieldsRead
            /// tells the two apart.
            /// </summary>
            internal SystemRows? SystemFields { get; set; }

            internal bool SystemFieldsRead { get; set; }

            /// <summary>
            /// Rebuilt from the descriptor on each call, not cached.
            /// </summary>
            internal Ixrovik.ComponentProviders.ContentItemReference Reference() =>
                Ixrovik.ComponentProviders.ContentItemReferences.ToContentItemReference(Descriptor);
        }

        /// <summary>Field rows indexed by field id, and by name for rows without one.</summary>
        internal sealed class FieldRows
        {
            private readonly Dictionary<Guid, FieldValue> _byId = new();
            private readonly Dictionary<string, FieldValue> _byName = new(StringComparer.Ordinal);

            /// <summary>
            /// For a duplicate id, or a duplicate name among rows without an id, the first row
            /// wins. Rows that carry an id are never indexed by name.
            /// </summary>
            internal FieldRows(IEnumerable<FieldValue> rows, bool fromView)
            {
                FromView = fromView;
                foreach (var row in rows)
                {
                    if (row.FieldId is { } fieldId)
                    {
                        _byId.TryAdd(fieldId, row);
                    }
                    else
                    {
                        _byName.TryAdd(row.Name, row);
                    }
                }
            }

            /// <summary>
            /// Tells ValueOf whether ownership comes from row origins (a view) or from stored order
            /// (a store read).
            /// </summary>
            internal bool FromView { get; }

            /// <summary>
            /// Lookup by id comes first. The name is only consulted for id-less rows, and a blank
            /// name gives null.
            /// </summary>
            internal FieldValue? Of(Guid fieldId, string? name)
            {
                return _byId.TryGetValue(fieldId, out var match)
                    ? match
                    : string.IsNullOrEmpty(name) ? null : _byName.GetValueOrDefault(name);
            }
        }

        /// <summary>Item-level system-field rows indexed by field id and by field name.</summary>
        internal sealed class SystemRows
        {
            private readonly Dictionary<Guid, SystemFieldValue> _byId = new();
            private readonly Dictionary<string, SystemFieldValue> _byName = new(StringComparer.Ordinal);

            /// <summary>
            /// Null rows are skipped. Each remaining row is indexed under both its id and its name,
            /// with the first row winning on a duplicate.
            /// </summary>
            internal SystemRows(IEnumerable<SystemFieldValue> rows)
            {
                foreach (var row in rows)
                {
                    if (row is null)
                    {
                        continue;
                    }

                    _byId.TryAdd(row.FieldId, row);
                    _byName.TryAdd(row.Name, row);
                }
            }

            /// <summary>
            /// The same lookup order as FieldRows: id first, then a non-blank name.
            /// </summary>
            internal SystemFieldValue? Of(Guid fieldId, string? name)
            {
                return _byId.TryGetValue(fieldId, out var match)
                    ? match
                    : string.IsNullOrEmpty(name) ? null : _byName.GetValueOrDefault(name);
            }
        }


        /// <summary>A field's value as the editor displays it, with the origin that decides its gutter mark.</summary>
        /// <remarks><paramref name="Canonical"/> is the row's canonical value.</remarks>
        private readonly record struct Shown(string Raw, bool Own, bool Standard, bool Fallback, string? Canonical = null);

        /// <summary>The field facts the source model carries, from whichever place the field was declared.</summary>
        private sealed record FieldSchema(
            string Name,
            string DisplayName,
            string TypeKey,
            ContentFieldKind Kind,
            string NativeType,
            string Source,
            string Section,
            int SectionSortOrder,
            int SortOrder,
            bool Shared,
            bool Unversioned,
            string? Help)
        {
            public IReadOnlyList<string>? AllowedValues { get; init; }

            /// <summary>
            /// Set only through FromType, which derives it from the allowed values and the required
            /// flag.
            /// </summary>
            public bool AllowsEmpty { get; init; }

            public ContentLinkTargets? LinkTargets { get; init; }

            public ContentLinkParts? LinkParts { get; init; }
        }
    }
}
