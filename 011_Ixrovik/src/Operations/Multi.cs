using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.DependencyInjection;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Naming;
using ContractVersion = Ixrovik.Content.Contracts.ContentVersion;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Reads of export documents: the operating surface's bridge onto the contract's export and
    /// editable seams.
    /// </summary>
    public static class ContractExportReads
    {
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();

        /// <summary>The registry the reads answer from; locates it the way a pathway is located.</summary>
        public static IContentStores Stores
        {
            get { return PersonReadRoute.InScope(Registry.Value); }
            set { Registry.Value = value; }
        }

        private static ContentBackend Backend(string storeId)
        {
            if (string.IsNullOrWhiteSpace(storeId)) return null;
            // Any resolve failure is treated the same as no store, so every read below fails soft
            // to null or false.
            try { return Stores?.Resolve(storeId); } catch (Exception) { return null; }
        }

        /// <summary>The stable id a store is addressed by in the export wire format.</summary>
        public static string StoreIdNamed(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                ContentStore store = Stores?.StoreNamed(name);
                if (!string.IsNullOrWhiteSpace(store?.Id)) return store.Id;
                // Already an id: a store nothing answers for maps to nothing.
                return Stores?.Resolve(name) != null ? name : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The item as a store exports it, or <c>null</c> when the store does not serve it.
        /// </summary>
        /// <param name="locale">
        /// The coordinate, or <c>null</c> or blank for the store's default.
        /// </param>
        public static ContentExportItem ExportOf(string storeId, Guid itemId, string locale, out string failure)
        {
            failure = null;
            ContentBackend backend = Backend(storeId);
            if (backend == null || itemId == Guid.Empty)
            {
                failure = "no content store serves this item";
                return null;
            }

            IContentExport export = backend.Export;
            if (export == null)
            {
                failure = "this content store exports nothing";
                return null;
            }

            // A blank locale falls back to the store default. If the store declares no default,
            // the export is refused with a reason instead of being attempted.
            string resolved = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(resolved))
            {
                failure = "this content store declares no locale to address the item in";
                return null;
            }

            try
            {
                // Blocks on the async export, so this call ties up the calling thread until the
                // store answers.
                ContentExportItem result = export
                    .ExportAsync(new ContentRef(storeId, itemId, resolved, VersionSelector.Current))
                    .GetAwaiter()
                    .GetResult();
                // A store that answers null leaves a failure reason but still returns null.
                // Callers should check the return value, not the failure text alone.
                if (result == null) failure = "the content store does not serve this item";
                return result;
            }
            catch (Exception x)
            {
                failure = "the content store could not export this item: " + x.Message;
                return null;
            }
        }

        /// <summary>The persisted version a selector names, or <c>null</c> where the store holds none.</summary>
        /// <remarks>
        /// Only a selector that reads one specific version has one; a moving selector reports <c>null</c>.
        /// </remarks>
        public static int? PersistedVersionOf(string storeId, VersionSelector selector)
        {
            // Moving selectors such as current name no fixed version, so none is looked up.
            if (selector == null || selector.IsMoving) return null;
            ContentBackend backend = Backend(storeId);
            if (backend == null) return null;
            try { return backend.Editable.PersistedVersionOf(selector); }
            catch (Exception) { return null; }
        }

        /// <summary>The persisted version a stub's selector names, or <c>null</c> where none is held.</summary>
        public static int? VersionNumberOf(ContentStub stub)
        {
            return stub == null ? (int?)null : PersistedVersionOf(stub.Reference.StoreId, stub.Version);
        }

        /// <summary>The locales a store declares, for seeding a locale dropdown.</summary>
        public static IReadOnlyList<string> DeclaredLocalesOf(string storeId)
        {
            ContentBackend backend = Backend(storeId);
            return backend?.Locales.Select(locale => locale.Code).ToList();
        }

        /// <summary>The store's native type id for a type key, or <see cref="Guid.Empty"/> when none is held.</summary>
        public static Guid NativeTypeIdOf(string storeId, string typeKey)
        {
            if (string.IsNullOrWhiteSpace(typeKey)) return Guid.Empty;

            Guid exact;
            // Only a non-empty GUID that the store maps back to exactly the same key text is
            // accepted. Any other key, including a type name, yields Guid.Empty.
            if (Guid.TryParse(typeKey, out exact) && exact != Guid.Empty)
            {
                // Held only for a registered type, so anything the store does not know mints nothing.
                try { return string.Equals(Backend(storeId)?.Types?.TypeKeyOf(storeId, exact), typeKey, StringComparison.Ordinal) ? exact : Guid.Empty; }
                catch (Exception) { return Guid.Empty; }
            }

            return Guid.Empty;
        }

        /// <summary>True when the native type behind <paramref name="nativeTypeId"/> is registered.</summary>
        public static bool TypeIsDefined(string storeId, Guid nativeTypeId, string locale)
        {
            if (nativeTypeId == Guid.Empty) return false;
            ContentBackend backend = Backend(storeId);
            if (backend == null) return false;
            // If the type registry throws or knows nothing of the id, the check falls back to
            // describing an item with that id.
            try { if (!string.IsNullOrEmpty(backend.Types?.TypeKeyOf(storeId, nativeTypeId))) return true; }
            catch (Exception) { }
            return Describe(storeId, nativeTypeId, locale) != null;
        }

        /// <summary>The store's default locale, or <c>null</c> when it declares none.</summary>
        public static string DefaultLocaleOf(string storeId)
        {
            return Backend(storeId)?.DefaultLocale;
        }

        /// <summary>True when the store lists the item's versions at its default locale.</summary>
        public static bool Exists(string storeId, Guid itemId)
        {
            // Existence means the version listing succeeded at the default locale. An empty
            // listing still counts as existing. A store with no default locale reports false.
            return VersionNumbersOf(storeId, itemId, DefaultLocaleOf(storeId)) != null;
        }

        public static ContentStub Describe(string storeId, Guid itemId, string locale = null)
        {
            ContentBackend backend = Backend(storeId);
            IContentBrowse browse = backend?.Browse;
            if (browse == null || itemId == Guid.Empty) return null;

            string resolved = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(resolved)) return null;

            try { return browse.Describe(new ContentRef(storeId, itemId, resolved, VersionSelector.Current)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The item at one version: its current state where <paramref name="version"/> is zero or less,
        /// or the state of one addressed persisted version.
        /// </summary>
        public static ContentStub DescribeAt(string storeId, Guid itemId, string locale, int version)
        {
            // Versions of 0 or less describe the current state and allow the default-locale
            // fallback. Pinned versions need an explicit locale.
            if (version <= 0) return Describe(storeId, itemId, locale);

            ContentBackend backend = Backend(storeId);
            IContentBrowse browse = backend?.Browse;
            if (browse == null || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale)) return null;

            try
            {
                VersionSelector selector = backend.Editable.SelectorForPersistedVersion(version);
                return browse.Describe(new ContentRef(storeId, itemId, locale, selector));
            }
            catch (Exception) { return null; }
        }

        /// <summary>The item's children at the store's current version.</summary>
        /// <returns>null where the read is unavailable or incomplete, so callers are total.</returns>
        public static IReadOnlyList<ContentStub> ChildrenOf(string storeId, Guid itemId, string locale)
        {
            ContentBackend backend = Backend(storeId);
            IContentBrowse browse = backend?.Browse;
            if (browse == null || itemId == Guid.Empty) return null;

            string resolved = string.IsNullOrWhiteSpace(locale) ? backend.DefaultLocale : locale;
            if (string.IsNullOrWhiteSpace(resolved)) return null;

            try
            {
                // The listing is bounded at 10000 rows. A listing that stops at the bound is not
                // complete, and it is reported as null rather than truncated.
                ContentListingRead<ContentStub> listing = ListingBridge.Wait(ContentListings.ChildrenBoundedAsync(
                    browse,
                    new ContentRef(storeId, itemId, resolved, VersionSelector.Current),
                    10000));
                return listing == null || !listing.IsComplete ? null : listing.Rows;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The locale of a language name: the invariant locale for the empty name.</summary>
        public static string LocaleOfLanguage(string languageName)
        {
            // Only the empty string maps to "(invariant)". A null language name stays null.
            return languageName != null && languageName.Length == 0 ? "(invariant)" : languageName;
        }

        /// <summary>The language spelling of a locale; empty where invariant.</summary>
        public static string LanguageOfLocale(string locale)
        {
            return ContentLocales.IsInvariant(locale) ? string.Empty : locale;
        }

        /// <summary>Every stored version's persisted number, in the order the store lists them.</summary>
        public static IReadOnlyList<int> VersionNumbersOf(string storeId, Guid itemId, string locale)
        {
            ContentBackend backend = Backend(storeId);
            IContentBrowse browse = backend?.Browse;
            if (browse == null || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale)) return null;

            try
            {
                IReadOnlyList<ContractVersion> versions = browse.VersionsOf(
                    new ContentRef(storeId, itemId, locale, VersionSelector.Current), locale);
                if (versions == null) return null;

                List<int> numbers = new List<int>(versions.Count);
                foreach (ContractVersion version in versions)
                    numbers.Add(backend.Editable.PersistedVersionOf(version.Selector));
                return numbers;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The item descriptor form of a stub.</summary>
        public static ContentItemDescriptor DescriptorOf(ContentStub stub, Guid templateId)
        {
            if (stub == null) return null;
            ContentRef reference = stub.Reference;
            return new ContentItemDescriptor(
                reference.ItemId,
                stub.Name,
                string.IsNullOrWhiteSpace(stub.DisplayName) ? stub.Name : stub.DisplayName,
                stub.Place,
                reference.StoreId,
                reference.Locale,
                VersionNumberOf(stub) ?? 0,
                templateId,
                stub.Schema?.DisplayName,
                stub.Parent?.ItemId ?? Guid.Empty,
                false,
                stub.IsMediaItem);
        }
    }

    /// <summary>
    /// Gated reads of items through the contract registry.
    /// </summary>
    public static class ContractGatedReads
    {
        private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();

        /// <summary>The registry the reads answer from; locates it the way a pathway is located.</summary>
        public static IContentStores Stores
        {
            get { return PersonReadRoute.InScope(Registry.Value); }
            set { Registry.Value = value; }
        }

        /// <summary>An item descriptor for an id, answered by the store that serves it and gated to
        /// the person the read is bound to.</summary>
        public static ContentItemDescriptor Read(ItemDescriptor descriptor)
        {
            if (descriptor == null) return null;
            ContractRow row = ReadRow(Stores, descriptor, gated: true, out _);
            return row == null ? null : DescriptorOf(row);
        }

        internal static ContractRow ReadRow(IContentStores registry, ItemDescriptor descriptor, bool gated, out ContentBackend answeredBy)
        {
            answeredBy = null;
            Guid id = Guid.Empty;
            if (descriptor == null || !descriptor.TryGetId(out id) || id == Guid.Empty) return null;

            // An empty language is read as the invariant locale. "*" asks for all languages and is
            // refused, because only one locale can be described.
            string locales = string.IsNullOrEmpty(descriptor.Language) ? "(invariant)" : descriptor.Language;
            if (string.IsNullOrWhiteSpace(locales) || locales == "*") return null;

            try
            {
                if (registry == null) return null;

                string storeId = StoreIdOf(registry, descriptor.Database);
                if (storeId == null) return null;

                ContentBackend backend = registry.Resolve(storeId);
                IContentBrowse browse = backend?.Browse;
                if (backend == null || browse == null) return null;

                // Versions of 0 or less read the current state. Positive versions are turned into
                // a selector for that persisted version.
                VersionSelector selector = descriptor.Version > 0
                    ? backend.Editable.SelectorForPersistedVersion(descriptor.Version)
                    : VersionSelector.Current;

                ContentStub stub = browse.Describe(new ContentRef(storeId, id, locales, selector));
                if (stub == null) return null;
                // The access check uses the store and locale from the described stub, not the
                // request, so it covers whatever the store actually answered.
                if (gated && !backend.Access.MayReadLocale(stub.Reference.StoreId, stub.Reference.Locale, null)) return null;

                // answeredBy is set only on success, so it stays null on every null return.
                ContractRow nominated = new ContractRow(stub, backend.Editable.PersistedVersionOf(stub.Reference.Version));
                answeredBy = backend;
                return nominated;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The store a database name addresses; without one, the default editable store, else the first
        /// writable store. Null when no store answers.
        /// </summary>
        internal static string StoreIdOf(IContentStores registry, string database)
        {
            if (!string.IsNullOrWhiteSpace(database))
            {
                string byId = registry.StoreNamed(database)?.Id;
                if (!string.IsNullOrWhiteSpace(byId)) return byId;

                // An unknown name is passed back only when the registry can resolve it directly as
                // an id.
                return registry.Resolve(database) != null ? database : null;
            }

            ContentStore fallback = null;
            // Only writable stores are considered. A default-editable store wins as soon as it is
            // seen; otherwise the first writable store in listing order is used.
            foreach (ContentStore store in registry.Stores ?? Array.Empty<ContentStore>())
            {
                if (store == null || !store.CanWrite) continue;
                if (store.IsDefaultEditable) return store.Id;
                // Keeps the first writable store and ignores later ones.
                fallback = fallback ?? store;
            }

            return fallback?.Id;
        }

        /// <summary>The item descriptor of a contract row.</summary>
        internal static ContentItemDescriptor DescriptorOf(ContractRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            ContentStub stub = row.Stub;
            // The invariant locale is exposed as an empty language, mirroring the
            // empty-to-invariant mapping on read.
            string language = ContentLocales.IsInvariant(row.Locale) ? string.Empty : row.Locale;
            return new ContentItemDescriptor(
                row.ItemId,
                row.Name,
                string.IsNullOrWhiteSpace(row.DisplayName) ? row.Name : row.DisplayName,
                row.Place,
                row.StoreId,
                language,
                row.Version,
                Guid.Empty,
                row.TypeName,
                stub.Parent?.ItemId ?? Guid.Empty,
                false,
                stub.IsMediaItem)
            {
                TypeKey = stub.Type,
            };
        }

    }

    /// <summary>The guard reads the operation layer relies on, routed through the backends.</summary>
    public static class ContractGuardReads
    {
        internal const string NoCompositionFormat = "The content store '{0}' answers no page composition, so a component cannot be resolved to the content it reads.";
        internal const string NoReadableCompositionFormat = "The page {0} has no composition you can read on the content store '{1}' at that exact page coordinate.";
        internal const string NotPlacedFormat = "The component '{0}' is not placed on the page {1} of the content store '{2}' at that exact page coordinate.";
        internal const string NoDataSourceFormat = "The component '{0}' on the page {1} reads no content item, so it has no fields.";

        /// <summary>
        /// A field of an item as the store's edit view presents it, or null where the edit view is
        /// unreadable or answers another item.
        /// </summary>
        /// <remarks>
        /// The optional <paramref name="options"/> travel with the load unchanged.
        /// </remarks>
        public static async Task<FieldValue> FieldOnViewAsync(ContentBackend backend, ContentRef reference, Guid fieldId, string fieldName = null, EditingViewOptions options = null, CancellationToken cancellationToken = default)
        {
            if (backend == null || reference == null) return null;
            if (fieldId == Guid.Empty && string.IsNullOrWhiteSpace(fieldName)) return null;

            EditingView view;
            // Options that are null or default use the overload without options.
            try { view = options == null || options.IsDefault ? await backend.Editable.LoadForEditingAsync(reference, cancellationToken).ConfigureAwait(false) : await backend.Editable.LoadForEditingAsync(reference, options, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (!(error is OperationCanceledException)) { return null; }

            // A view answered for another item, store or locale is treated as unreadable rather
            // than returning that item's field.
            if (view == null || !IsOf(view, reference)) return null;
            // A non-empty field id takes precedence over the name.
            return fieldId != Guid.Empty ? view.Field(fieldId) : view.Field(fieldName);
        }

        /// <summary>The item type's view of a content field with that id; null where the type declares
        /// none.</summary>
        public static ContentTypeFieldView ContentFieldOfType(IContentStores stores, ContentRef reference, Guid fieldId)
        {
            if (stores == null || reference == null || fieldId == Guid.Empty) return null;
            try
            {
                ContentTypeFieldView view = stores.Resolve(reference.StoreId)?.Types?.DescribeTypeOf(reference)?.Field(fieldId);
                // A field that exists but is not a content field by name is reported as none.
                return view != null && ContentFieldNames.IsContentField(view.Name) ? view : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The item type's view of a content field of <paramref name="fieldId"/>, or of
        /// <paramref name="fieldName"/> where no id is given; null otherwise.</summary>
        public static ContentTypeFieldView ContentFieldOfType(ContentBackend backend, ContentRef reference, Guid fieldId, string fieldName = null)
        {
            if (backend == null || reference == null) return null;
            if (fieldId == Guid.Empty && string.IsNullOrWhiteSpace(fieldName)) return null;
            try
            {
                ContentTypeView type = backend.Types?.DescribeTypeOf(reference);
                // The name is trimmed before the lookup. It cannot be null here, because an empty
                // id with a blank name returned earlier.
                ContentTypeFieldView view = fieldId != Guid.Empty ? type?.Field(fieldId) : type?.Field(fieldName.Trim());
                return view != null && ContentFieldNames.IsContentField(view.Name) ? view : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The read of a component's content: the page composition at the caller's pinned coordinate,
        /// the instance's placement on it, and the instance's data source.
        /// </summary>
        /// <remarks>
        /// Every shortfall is answered as a refusal that names the page the caller asked about.
        /// </remarks>
        public static async Task<ComponentDataSourceAnswer> ComponentDataSourceAsync(
            ContentBackend backend, string store, Guid pageId, string pageLocale, int pageVersion, string componentId,
            CancellationToken cancellationToken = default)
        {
            // The version is formatted with the invariant culture so the page text is the same
            // whatever the thread's culture. A blank locale still shows as "( , version n)" in the
            // text.
            string pageText = pageId.ToString("D") + " (" + pageLocale + ", version "
                + pageVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

            if (backend?.Composition == null)
                return ComponentDataSourceAnswer.Refused(string.Format(NoCompositionFormat, store));

            // These checks come after the composition check, so a store with no composition is
            // refused with that reason even when the other arguments are also bad.
            if (string.IsNullOrWhiteSpace(store) || pageId == Guid.Empty || string.IsNullOrWhiteSpace(pageLocale)
                || pageVersion < 0 || string.IsNullOrWhiteSpace(componentId))
            {
                return ComponentDataSourceAnswer.Refused(string.Format(NoReadableCompositionFormat, pageText, store));
            }

            CompositionView composition;
            try
            {
                ContentRef page = new ContentRef(store, pageId, pageLocale, backend.Editable.SelectorForPersistedVersion(pageVersion));
                composition = await backend.Composition.LoadCompositionAsync(page, cancellationToken).ConfigureAwait(false);
                // A composition answered for a different item, store, locale or version is
                // discarded. It is then refused the same way as an unreadable one, so the refusal
                // names the page the caller asked about.
                if (composition != null && !IsPage(composition.Reference, backend, store, pageId, pageLocale, pageVersion)) composition = null;
            }
            catch (Exception error) when (!(error is OperationCanceledException)) { composition = null; }

            if (composition == null)
                return ComponentDataSourceAnswer.Refused(string.Format(NoReadableCompositionFormat, pageText, store));

            PlacedComponent placement = null;
            // The first placement with a matching key wins.
            foreach (PlacedComponent candidate in composition.Placements)
            {
                if (SameComponentId(candidate.InstanceKey, componentId)) { placement = candidate; break; }
            }

            if (placement == null)
                return ComponentDataSourceAnswer.Refused(string.Format(NotPlacedFormat, componentId, pageText, store));

            if (placement.DataSource == null)
                return ComponentDataSourceAnswer.Refused(string.Format(NoDataSourceFormat, componentId, pageText));

            return ComponentDataSourceAnswer.Found(composition.Reference, placement);
        }

        /// <summary>Component ids are GUIDs whose stored spelling is not uniform, so identity compares as a
        /// parsed identifier, falling back to an exact string compare only where an instance key is not a
        /// GUID.</summary>
        internal static bool SameComponentId(string left, string right)
        {
            if (left == null || right == null) return false;
            // The GUID comparison is used only when both sides parse. For example, "{A...}" and
            // "a..." name the same component. If one side does not parse, the comparison falls
            // back to exact ordinal text on the untrimmed values.
            if (Guid.TryParse(left.Trim(), out Guid a) && Guid.TryParse(right.Trim(), out Guid b)) return a == b;
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the store answered the page the caller asked about: the same item, store and locale,
        /// and — where the caller pinned one — the exact persisted version.
        /// </summary>
        private static bool IsPage(ContentRef answered, ContentBackend backend, string store, Guid pageId, string locale, int version)
        {
            if (answered.ItemId != pageId || !string.Equals(answered.StoreId, store, StringComparison.Ordinal)
                || !string.Equals(answered.Locale, locale, StringComparison.Ordinal)) return false;

            // A page version of 0 accepts whatever version the store answered. Any other version
            // must equal the answered persisted version exactly.
            return version == 0 || backend.Editable.PersistedVersionOf(answered.Version) == version;
        }

        private static bool IsOf(EditingView view, ContentRef reference)
        {
            return view.Reference.ItemId == reference.ItemId
                && string.Equals(view.Reference.StoreId, reference.StoreId, StringComparison.Ordinal)
                && string.Equals(view.Reference.Locale, reference.Locale, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// What a component instance is placed with on a page: the page reference, and the instance's data
    /// source, as resolved by <see cref="ContractGuardReads.ComponentDataSourceAsync"/>.
    /// </summary>
    public sealed class ComponentDataSourceAnswer
    {
        private ComponentDataSourceAnswer(ContentRef page, PlacedComponent placement, string refusal)
        {
            Page = page;
            Placement = placement;
            Refusal = refusal;
        }

        internal static ComponentDataSourceAnswer Found(ContentRef page, PlacedComponent placement)
        {
            return new ComponentDataSourceAnswer(page, placement, null);
        }

        internal static ComponentDataSourceAnswer Refused(string refusal)
        {
            return new ComponentDataSourceAnswer(null, null, refusal);
        }

        /// <summary>The page reference the answer was resolved at; null on a refused read.</summary>
        public ContentRef Page { get; }

        /// <summary>The instance's placement with its data source; null on a refused read.</summary>
        public PlacedComponent Placement { get; }

        /// <summary>The instance's data source; same as <see cref="PlacedComponent.DataSource"/>.</summary>
        public ContentRef DataSource => Placement?.DataSource;

        /// <summary>
        /// Why the answer has no data source: no composition, no such placement, or a placement that
        /// reads no item.
        /// </summary>
        public string Refusal { get; }
    }

    /// <summary>
    /// Stamps and reads of the contract history envelopes edit operations carry.
    /// </summary>
    public static class ContractHistory
    {
        /// <summary>
        /// The multi-receipt envelope's schema number: one history row carrying several receipts, one
        /// per step of its operation.
        /// </summary>
        public const int MultiReceiptSchema = 3;

        /// <summary>The undo token prefix multi-receipt rows carry, followed by the receipt count.</summary>
        internal const string MultiReceiptUndoMarker = "receipts:";

        /// <summary>
        /// The envelope's steps, or null where <paramref name="operation"/> is not a multi-receipt row or
        /// one of its receipts cannot be read.
        /// </summary>
        public static IReadOnlyList<ContractHistoryStep> StepsOf(EditOperation operation)
        {
            if (!IsMultiReceiptRow(operation)) return null;

            List<ContractHistoryStep> steps = new List<ContractHistoryStep>();
            foreach (ContractHistoryEnvelope stepEnvelope in operation.ContractHistory.Receipts)
            {
                MutationReceipt receipt = stepEnvelope?.ToReceipt();
                // A single unreadable receipt makes the whole row unreadable. This avoids
                // returning a partial step list that would undo only some of the operation.
                if (receipt == null) return null;
                // The fence is rebuilt from each receipt's NewRevision, which StampMany overwrote
                // with the step's fence where one was given. This way a stamped fence survives the
                // round trip.
                steps.Add(new ContractHistoryStep(receipt, receipt.NewRevision));
            }

            return steps;
        }

        /// <summary>
        /// The items this operation's contract-path history row names, or null where the row carries no
        /// contract envelope or is a legacy replay.
        /// </summary>
        public static List<Guid> ItemsMadeBy(EditOperation operation)
        {
            if (!IsContractRow(operation) || operation.ContractHistory.LegacyReplay) return null;

            // A single-receipt contract row is read as a list of one, namely its own envelope.
            ContractHistoryEnvelope[] receipts = IsMultiReceiptRow(operation) ? operation.ContractHistory.Receipts : new[] { operation.ContractHistory };

            // Receipts with an empty item id are skipped, and an item named by several steps is
            // listed once, in the order it first appears.
            return receipts.Where(receipt => receipt != null && receipt.ItemId != Guid.Empty)
                .Select(receipt => receipt.ItemId)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Stamps the items a contract-path row names onto a copy operation.
        /// </summary>
        public static void ShowItemsMade(EditOperation operation)
        {
            if (!(operation is CopyItemsOperation copy)) return;

            List<Guid> made = ItemsMadeBy(copy);
            if (made != null) copy.CreatedItemIds = made;
        }

        /// <summary>True where <paramref name="operation"/> carries the multi-receipt envelope family
        /// (<see cref="MultiReceiptSchema"/> and up) with at least one receipt.</summary>
        public static bool IsMultiReceiptRow(EditOperation operation)
        {
            // Schema 3 or higher with an empty or null receipt array is not treated as a
            // multi-receipt row. Such a row still counts as a contract row through SchemaOf.
            return operation?.ContractHistory is { } envelope && envelope.Schema >= MultiReceiptSchema && envelope.Receipts != null && envelope.Receipts.Length > 0;
        }

        /// <summary>Stamps the contract's read of a mutation, for replay by the registry's backends.</summary>
        public static void Stamp(EditOperation operation, MutationReceipt receipt, string backendId, ContentFieldKind? fieldKind = null, bool legacyReplay = false)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));

            operation.ContractHistory = ContractHistoryEnvelope.FromReceipt(receipt, backendId, fieldKind, legacyReplay);
        }

        /// <summary>Stamps one row that several receipts make, in oldest-first order: one envelope per
        /// receipt, each carrying its step's fence where one is given, under a row envelope that takes
        /// its coordinates from the earliest receipt.</summary>
        public static void StampMany(EditOperation operation, IReadOnlyList<ContractHistoryStep> steps, string backendId, ContentOperation rowOperation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            // A null or empty step list throws rather than stamping a row with no receipts.
            // IsMultiReceiptRow would not recognise such a row.
            if (steps == null || steps.Count == 0) throw new ArgumentException("A row that carries several receipts carries at least one.", nameof(steps));

            ContractHistoryEnvelope[] envelopes = steps
                .Select(step =>
                {
                    ContractHistoryEnvelope envelope = ContractHistoryEnvelope.FromReceipt(step.Receipt, backendId);

                    // The step's fence, where given, is the revision its compensation targets.
                    if (step.Fence != null) envelope.NewRevision = step.Fence.Value;
                    return envelope;
                }).ToArray();
            // Steps are expected oldest first, so the row's store, item, locale and version all
            // come from the first receipt. Reordering the steps changes which item the row
            // reports.
            ContractHistoryEnvelope earliest = envelopes[0];
            bool expired = envelopes.Any(envelope => envelope.UndoExpired);

            // The row carries the multi-receipt marker only where every step offers an undo and none is
            // refused or expired; otherwise an unexpired row carries the first refusal's reason, or a
            // general one.
            string unavailable = envelopes.Select(envelope => envelope.UndoUnavailableReason).FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason));
            // Builds the row-level undo token "receipts:N", where N is the envelope count. Three
            // steps that each offer an undo give "receipts:3". One step with a blank token, a
            // refusal reason, or an expired undo gives no marker, so the row cannot be undone as a
            // whole.
            string marker = !expired && unavailable == null && envelopes.All(envelope => !string.IsNullOrWhiteSpace(envelope.UndoToken))
                ? MultiReceiptUndoMarker + envelopes.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

            operation.ContractHistory = new ContractHistoryEnvelope
            {
                Schema = MultiReceiptSchema,
                BackendId = backendId,
                StoreId = earliest.StoreId,
                ItemId = earliest.ItemId,
                Locale = earliest.Locale,
                Version = earliest.Version,
                NewRevision = null,
                UndoToken = marker,
                UndoExpired = expired,
                UndoUnavailableReason = marker == null && !expired ? unavailable ?? "One of the changes this row records offered no undo." : null,
                ReplayPayload = null,
                Operation = rowOperation.ToString(),
                Receipts = envelopes,
            };
        }

        /// <summary>The stamped history schema: 2 for a row the contract path wrote, 1 for everything
        /// else.</summary>
        public static int SchemaOf(EditOperation operation)
        {
            // Any schema of 2 or more, including the multi-receipt schema 3, reports as 2.
            // IsContractRow therefore holds for multi-receipt rows as well.
            return operation?.ContractHistory is { Schema: >= 2 } ? 2 : 1;
        }

        /// <summary>True where <paramref name="operation"/> was written under the contract history
        /// schema, so the envelope facts are present.</summary>
        public static bool IsContractRow(EditOperation operation)
        {
            return SchemaOf(operation) == 2;
        }

        /// <summary>True where a contract-schema row is marked as stopped.</summary>
        public static bool IsStoppedRow(EditOperation operation)
        {
            return IsContractRow(operation) && operation.ContractHistory.Stopped;
        }

        /// <summary>The receipt rebuilt from a contract-schema row alone, or null where the row predates
        /// the schema.</summary>
        public static MutationReceipt ReceiptOf(EditOperation operation)
        {
            return IsContractRow(operation) ? operation.ContractHistory.ToReceipt() : null;
        }

        /// <summary>
        /// The canonical value of a field, typed by the field kind a contract-schema row records; null
        /// where the row predates the schema or records no known field kind.
        /// </summary>
        public static FieldValue CanonicalValue(EditOperation operation, string fieldName, string canonicalValue)
        {
            if (!IsContractRow(operation)) return null;

            int? kind = operation.ContractHistory.FieldKind;
            // Unknown numeric kinds are rejected before the cast, so a kind recorded by a newer
            // enum never becomes an undefined ContentFieldKind.
            if (!kind.HasValue || !Enum.IsDefined(typeof(ContentFieldKind), kind.Value)) return null;

            return new FieldValue(fieldName, (ContentFieldKind)kind.Value, canonicalValue);
        }
    }

    /// <summary>
    /// One recorded step of an operation, paired with the revision fence the step's effect originally
    /// produced — the compensation target after later work moved the head.
    /// </summary>
    public sealed class ContractHistoryStep
    {
        public ContractHistoryStep(MutationReceipt receipt, RevisionToken fence)
        {
            Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
            Fence = fence; // null = compensate at whatever the target then holds
        }

        /// <summary>The receipt to reverse.</summary>
        public MutationReceipt Receipt { get; }

        /// <summary>The fence to stamp on the step's compensation; null restores the target to whatever
        /// it holds now.</summary>
        public RevisionToken Fence { get; }
    }

}
