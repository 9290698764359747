/*
 * Resolves where pasted and added components belong on a page, reads store items, field
 * descriptors and access facts, and runs add-component and field-edit operations. A field edit
 * enters at ExecuteEditFieldOperation, which picks the account to act as and then runs
 * ExecuteEditFieldOperationForCurrentUser under it. That method loads the item through
 * GetContentItem, checks access, versions and the field, and pins the loaded coordinate with
 * CaptureRecordedTarget. It then calls SaveAtStoreReadJustBefore, which re-reads the editing view
 * and dispatches the save. Most failures come back as user-facing strings rather than exceptions,
 * and lookup helpers answer null when a store, face or read fails. Copy and clone entry points
 * only delegate to the store-level operations.
 */
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Web;
using Ixrovik.Content;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Users;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Models;
using Ixrovik.Media;
using Ixrovik.Extensions;
using Ixrovik.Utils;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Resolves the serving store's item a paste into this page should place items beneath:
        /// the message's explicit database-free parent component when it resolves in the serving
        /// store, else the placeholder's saved occupant or a sibling item's composition parent. A
        /// miss pastes items to the placeholder root — UI messages carry no store ids of their own.
        /// The item names its own store, and the parent reads through the registry, so a replica
        /// answers; no native fallback-store or ambient-store read stands between the resolved row
        /// and the caller.
        /// </summary>
        private global::Ixrovik.Content.ContentItemDescriptor ResolveItemBackedPlaceholderParent(
            global::Ixrovik.ComponentProviders.IComponentsProvider targetProvider,
            PasteComponentsOperation operation)
        {
            // The explicit parent id is tried first, but an id that does not resolve falls through
            // to the placeholder lookups rather than failing the paste.
            if (!string.IsNullOrWhiteSpace(operation.TargetParentComponentId))
            {
                // A missing component or data source gives a null reference, which
                // ResolvePasteReference turns into null, so this branch simply yields nothing.
                var declared = ResolvePasteReference(
                    targetProvider.GetComponent(operation.TargetParentComponentId)?.DataSourceItem);
                if (declared != null)
                    return declared;
            }

            // Second choice is the component that owns the placeholder; its data source item
            // itself becomes the parent.
            var viaPlaceholder = ResolvePasteReference(
                targetProvider.GetParentComponentFromPlaceholder(operation.PlaceholderKey)?.DataSourceItem);
            if (viaPlaceholder != null)
                return viaPlaceholder;

            // Third choice uses the first sibling in the placeholder that has a data source, and
            // takes that item's parent rather than the item, so pasted items sit beside it.
            var siblings = targetProvider.GetComponents(operation.PlaceholderKey) ?? new List<ComponentData>();
            var viaSibling = ParentOfPasteReference(siblings.FirstOrDefault(x => x?.DataSourceItem != null)?.DataSourceItem);
            if (viaSibling != null)
                return viaSibling;

            // Last resort walks the root placeholders in the order the provider returns them, and
            // uses the parent of the first sibling with a data source; the first root that yields
            // a parent wins.
            foreach (var root in targetProvider.GetRootPlaceholders() ?? new List<string>())
            {
                var rootSiblings = targetProvider.GetComponents(root) ?? new List<ComponentData>();
                var rootSibling = rootSiblings.FirstOrDefault(x => x?.DataSourceItem != null)?.DataSourceItem;
                var viaRootSibling = ParentOfPasteReference(rootSibling);
                if (viaRootSibling != null)
                    return viaRootSibling;
            }

            // Every lookup missed, so the caller falls back to the placeholder root.
            return null;
        }

        /// <summary>Resolves a component wire reference through its own declared store.</summary>
        private global::Ixrovik.Content.ContentItemDescriptor ResolvePasteReference(
            global::Ixrovik.ComponentProviders.ContentItemReference reference)
        {
            // A reference is usable only with a non-empty id and a named database; any missing
            // piece gives null instead of a read against an ambient store.
            if (reference == null || reference.Id == Guid.Empty || string.IsNullOrWhiteSpace(reference.DatabaseName))
                return null;

            // A version is passed only when a language is also named and the version is positive.
            // For example, Language "" with Version 3 reads with 0, and Language "en" with Version
            // 0 also reads with 0.
            var version = string.IsNullOrWhiteSpace(reference.Language) || reference.Version <= 0
                ? 0
                : reference.Version;
            return ReadStoreItemById(reference.DatabaseName, reference.Id, reference.Language, version);
        }

        /// <summary>The parent of a component wire reference's item, read with its own store.</summary>
        private global::Ixrovik.Content.ContentItemDescriptor ParentOfPasteReference(
            global::Ixrovik.ComponentProviders.ContentItemReference reference)
        {
            // The parent is read from the resolved item's own StoreId and LanguageName, and no
            // version is passed for it.
            var item = ResolvePasteReference(reference);
            // An empty ParentId, as on a root item, gives null rather than a read of an empty id.
            return item != null && item.ParentId != Guid.Empty
                ? ReadStoreItemById(item.StoreId, item.ParentId, item.LanguageName)
                : null;
        }

        /// <summary>
        /// Returns the placeholder that actually holds the component: the given key when the
        /// component is found there, otherwise the parent component's placeholder that contains it,
        /// and the given key again when neither search finds it.
        /// </summary>
        private static string ResolveComponentPlacementPlaceholder(global::Ixrovik.ComponentProviders.IComponentsProvider componentsProvider, string componentId, string placeholderKey)
        {
            // A blank key gives an empty list, so the direct check fails and the search moves on
            // to the parent.
            var placeholderSiblings = string.IsNullOrWhiteSpace(placeholderKey)
                ? new List<global::Ixrovik.ComponentProviders.ComponentData>()
                : componentsProvider.GetComponents(placeholderKey) ?? new List<global::Ixrovik.ComponentProviders.ComponentData>();

            // Ids are compared through ComponentIdsEqual, so braces, surrounding spaces and letter
            // case do not block a match.
            if (placeholderSiblings.Any(sibling => ComponentIdsEqual(sibling?.Id, componentId)))
                return placeholderKey;

            // The component is not directly under the given key, so its parent's placeholders are
            // searched instead.
            var parent = componentsProvider.GetParentComponent(componentId);
            // Without a parent there is nowhere else to look, and the caller's key is kept.
            if (parent == null)
                return placeholderKey;

            // Candidates are checked in the order the provider lists them, and the first
            // placeholder holding the component wins.
            foreach (var candidatePlaceholder in componentsProvider.GetPlaceholders(parent.Id) ?? new List<string>())
            {
                if ((componentsProvider.GetComponents(candidatePlaceholder) ?? new List<global::Ixrovik.ComponentProviders.ComponentData>())
                    .Any(sibling => ComponentIdsEqual(sibling?.Id, componentId)))
                {
                    return candidatePlaceholder;
                }
            }

            // The parent holds no placeholder containing the component, so the caller's key is
            // returned unchanged.
            return placeholderKey;
        }

        /// <summary>
        /// Normalizes both ids before an ordinal, case-insensitive comparison. For example, "
        /// {A1B2} " and "a1b2" both become "A1B2"-equivalent and match, and null compares equal to
        /// an empty string.
        /// </summary>
        private static bool ComponentIdsEqual(string left, string right)
        {
            var leftNormalized = (left ?? string.Empty).Trim().Trim('{', '}');
            var rightNormalized = (right ?? string.Empty).Trim().Trim('{', '}');
            return string.Equals(leftNormalized, rightNormalized, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reads through ReadStoreItem with the descriptor's own coordinates, without a recorded
        /// target.
        /// </summary>
        private Ixrovik.Content.ContentItemDescriptor GetContentItem(ItemDescriptor descriptor)
        {
            return ReadStoreItem(descriptor);
        }

        /// <summary>
        /// When the operation carries a recorded history target, the read is pinned to that
        /// target's store, locale and version, and any mismatch throws. Without one, the read uses
        /// the main item's language, version and database with the given id.
        /// </summary>
        private Ixrovik.Content.ContentItemDescriptor GetContentItem(EditOperation operation, Guid itemId)
        {
            var recordedTarget = HistoryTargetCoordinates.ForPersistence(operation);
            if (recordedTarget == null)
            {
                // No recorded target exists yet, as on a first execution, so the main item's
                // coordinates are used.
                return ReadStoreItem(new ItemDescriptor(itemId, operation.MainItem.Language, operation.MainItem.Version)
                {
                    Database = operation.MainItem.Database
                });
            }

            // A recorded target for another item refuses before any read, so a replay cannot be
            // redirected to a different id.
            if (recordedTarget.Item.ItemId != itemId)
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "The recorded history target is a different item.");
            }

            // The read uses the recorded store, locale and version, not the main item's current
            // values.
            var item = ReadStoreItem(new ItemDescriptor(itemId, recordedTarget.Locale, recordedTarget.Version)
            {
                Database = recordedTarget.Item.StoreId
            });
            // A null item passes through to the caller's not-found handling. A found item must
            // match the recorded id, version, store and locale, with ordinal, case-sensitive
            // comparison of store and locale, or the read throws.
            if (item != null && (item.Id != itemId
                || item.Version != recordedTarget.Version
                || !string.Equals(item.StoreId, recordedTarget.Item.StoreId, StringComparison.Ordinal)
                || !string.Equals(item.LanguageName, recordedTarget.Locale, StringComparison.Ordinal)))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "The recorded target resolved to a different coordinate.");
            }

            return item;
        }

        /// <summary>
        /// Pins the loaded item's coordinate onto the operation. The first call sets it, and any
        /// later call must produce an equal coordinate or it throws.
        /// </summary>
        private static void CaptureRecordedTarget(EditOperation operation, Ixrovik.Content.ContentItemDescriptor item)
        {
            // Without a store id no coordinate can be built, so the edit is refused before
            // anything is recorded.
            if (item == null || string.IsNullOrWhiteSpace(item.StoreId))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "The loaded edit target has no authoritative store identity.");
            }

            var target = new Ixrovik.Content.ContentEditCoordinate(
                new Ixrovik.Content.ContentItemAddress(item.StoreId, item.Id),
                item.LanguageName,
                item.Version);
            var recorded = HistoryTargetCoordinates.ForPersistence(operation);
            // An existing recorded coordinate that differs from the loaded one throws, and an
            // equal one is simply assigned again.
            if (recorded != null && !recorded.Equals(target))
            {
                throw new Ixrovik.Content.ContentWriteUnavailableException(
                    "The recorded edit target cannot be changed during replay.");
            }

            operation.RecordedTargetCoordinate = target;
            HistoryTargetCoordinates.ForPersistence(operation);
        }

        /// <summary>
        /// The typed descriptor of a field from the store's published per-item view,
        /// naming one field of one item by id or, unqualified, by name. The descriptor's
        /// native type rides along when the store's own field still names one. Null when
        /// the item's published view names no such field.
        /// </summary>
        private Ixrovik.Content.ContentFieldDescriptor FieldDefinitionOf(
            Ixrovik.Content.ContentItemDescriptor item, string identifier)
        {
            // A null item or a blank identifier gives null before any store is consulted.
            if (item == null || string.IsNullOrWhiteSpace(identifier))
                return null;

            // An identifier that parses as a GUID, braced or not, is looked up by id, and anything
            // else by name.
            var hasId = Guid.TryParse(identifier, out var fieldId);
            var view = ContractFieldDefinitionOf(item, hasId ? fieldId : Guid.Empty, hasId ? null : identifier);
            // A name lookup with no view gives null. An id lookup with no view still returns a
            // descriptor carrying the parsed id, an empty Name and TypeKey, and Unknown kind, so
            // callers get a non-null result for any parseable id.
            if (!hasId && view == null)
                return null;

            return new Ixrovik.Content.ContentFieldDescriptor(
                hasId ? fieldId : view.FieldId,
                view?.Name ?? string.Empty,
                view?.TypeKey ?? string.Empty,
                value: null,
                displayName: null,
                source: null,
                view?.Kind ?? Ixrovik.Content.ContentFieldKind.Unknown,
                view?.NativeType ?? string.Empty);
        }

        private ContentTypeFieldView ContractFieldDefinitionOf(Ixrovik.Content.ContentItemDescriptor item, Guid fieldId, string fieldName)
        {
            // The contract reference comes from ContractRefOf when it gives one, and otherwise
            // from an item coordinate built from store, id and language.
            var typesFace = TypesFaceOf(item.StoreId);
            var contractRef = ContractRefOf(item)
                ?? ItemCoordinateOf(item.StoreId, item.Id, item.LanguageName);
            ContentTypeView typeView = null;
            // Any exception from DescribeTypeOf is treated as "no type view", so the lookup falls
            // through to the system-fields route or to null.
            if (typesFace != null && contractRef != null)
            {
                try { typeView = typesFace.DescribeTypeOf(contractRef); }
                catch (Exception) { typeView = null; }
            }

            // Fields with empty names are skipped. An id search matches FieldId exactly, a name
            // search matches case-insensitively, and the first match wins.
            var view = typeView?.Fields.Where(candidate => !string.IsNullOrEmpty(candidate.Name)).FirstOrDefault(candidate =>
                fieldId != Guid.Empty
                    ? candidate.FieldId == fieldId
                    : string.Equals(candidate.Name, fieldName, StringComparison.OrdinalIgnoreCase));

            // Only id searches fall back to the store's system-fields extension; a name that the
            // type view lacks stays unresolved.
            if (view == null && fieldId != Guid.Empty)
            {
                try
                {
                    // A missing extension list or extension gives null through the
                    // null-conditionals, and a throwing lookup also gives null.
                    view = PersonReadRoute.Extensions
                        ?.Of<ISystemFieldsExtension>(item.StoreId)
                        ?.SchemaOf(fieldId);
                }
                catch (Exception) { view = null; }
            }

            return view;
        }

        /// <summary>
        /// The canonical value a field resolves to on one displayed item, read through the
        /// field's owning store and its native descriptor. Standard fields stay `Value`-only by
        /// contract, and no typed native transport remains. Null when no owning store face can
        /// read the value: the caller must not treat "no recovery" as "the field was empty".
        /// </summary>
        private async Task<string> ContractDisplayValueOfAsync(
            Ixrovik.Content.ContentItemDescriptor item, Ixrovik.Content.ContentFieldDescriptor field)
        {
            // Null input gives null, which callers must read as "no value recovered", not as an
            // empty field.
            if (item == null || field == null)
                return null;

            ContentBackend storeBackend;
            // A backend that cannot be resolved for the item's store gives null rather than an
            // exception.
            try { storeBackend = OwnOrAmbientBackendOf(item.StoreId); }
            catch (Exception) { return null; }

            // Reads the field by both id and name on the item's contract reference through the
            // resolved backend.
            var viewed = await ContractGuardReads.FieldOnViewAsync(
                storeBackend, ContractRefOf(item), field.Id, field.Name, null, default);
            // A view that returns nothing also gives null.
            return viewed?.CanonicalValue;
        }

        /// <summary>
        /// The types face a store registers, read through the same registry the rest of
        /// this service resolves through. Null when no store is registered — a legitimate
        /// boot state — or when the store's face cannot be resolved.
        /// </summary>
        private Ixrovik.Content.Contracts.IContentTypes TypesFaceOf(string storeId)
        {
            // A blank store id gives null before any registry is touched.
            if (string.IsNullOrWhiteSpace(storeId))
                return null;

            try
            {
                // When _contentStores is set, ContentReads is used, and otherwise the published
                // ContractPublishReads.Stores registry; either may be null and gives null.
                var contentSurfaces = _contentStores != null ? ContentReads : ContractPublishReads.Stores;
                return contentSurfaces?.Resolve(storeId)?.Types;
            }
            catch (Exception)
            {
                // A registry or store that throws during resolution is reported as no face.
                return null;
            }
        }


        /// <summary>
        /// Whether the serving person may read the coordinate at all, for the
        /// diagnostic that tells an unreachable locale apart from a missing one; null
        /// when no read authority registers.
        /// </summary>
        private bool? DiagnosticMayReadLocale(Ixrovik.Content.ContentItemDescriptor rawItem)
        {
            // Null means "unknown", never "denied", so the diagnostic can tell the two apart.
            if (rawItem == null)
                return null;

            var authority = AccessFaceOf(rawItem.StoreId);
            var contractRef = ContractRefOf(rawItem);
            // With no access face or no contract reference, nothing can be asked, and the answer
            // stays unknown.
            if (authority == null || contractRef == null)
                return null;
            // A throwing authority also yields null, so callers see three states: may read, may
            // not read, or unknown.
            try { return authority.MayReadLocale(contractRef, null); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The value a receipt displaced for one field, refusable — the caller must
        /// then keep its own recovery rather than treat the field as empty-previous.
        /// </summary>
        private static bool TryDisplacedValue(Ixrovik.Content.ContentWriteReceipt receipt, Guid fieldId, out string displaced)
        {
            // The out value is cleared first, so a false return always leaves it null.
            displaced = null;
            // A null receipt or missing dictionary gives false. A key present with a null value
            // gives true with a null displaced value, which differs from refusal.
            return receipt?.PreviousValues != null && receipt.PreviousValues.TryGetValue(fieldId, out displaced);
        }

        private Ixrovik.Content.ContentItemDescriptor GetContentItem(ItemDescriptor descriptor, ContentSubject executionAccount)
        {
            // Without an account the read runs in the current context.
            if (executionAccount == null)
                return GetContentItem(descriptor);

            // The impersonation scope lasts only for the read and is disposed as the using block
            // exits.
            using (NativeAdapterAccess.Resolve<IActingContextSwitcher>(null, "Native account impersonation").Impersonate(executionAccount))
                return GetContentItem(descriptor);
        }

        private static ContentSubject ResolveExecutionAccount(EditSession session)
        {
            // An authenticated ambient subject wins. An unauthenticated one is replaced by the
            // session's account when a name is stored, and is otherwise returned as-is, possibly
            // null.
            var ambient = ContentSubjects.DescribeAmbient();
            return ambient?.IsAuthenticated == true || string.IsNullOrWhiteSpace(session?.AccountName)
                ? ambient
                : ContentSubjects.DescribeAccount(session.AccountName);
        }

        /// <summary>
        /// Builds the full presentation path for a component by walking parent relationships.
        /// Returns null when no component is given.
        /// </summary>
        private string BuildComponentPath(ComponentData component, IComponentsProvider provider, AddComponentOperation addComponentOperation = null)
        {
            if (component == null)
                return null;

            // The stopwatch exists only when an add operation is given, and otherwise null is
            // passed to the trace call.
            var profileStopwatch = addComponentOperation != null ? Stopwatch.StartNew() : null;
            var names = new List<string> { component.Name };
            ComponentData parent = component;
            int depth = 0;
            // Each parent is prepended while walking upward until GetParentComponent returns null.
            // For example, "Hero" under "Section" under "Page" gives "/Page/Section/Hero" with
            // depth 2.
            while ((parent = provider.GetParentComponent(parent.Id)) != null)
            {
                names.Insert(0, parent.Name);
                depth++;
            }

            var path = "/" + string.Join("/", names);
            TraceAddComponentProfile(addComponentOperation, "build-component-path", profileStopwatch,
                $"depth={depth} path=\"{path}\"");
            return path;
        }

        /// <summary>
        /// Searches the components tree breadth-first for the first component whose DataSourceItem
        /// references the given item ID. Returns null when no matching component is found.
        /// </summary>
        private ComponentData FindComponentByDatasourceId(Guid itemId, IComponentsProvider provider)
        {
            // Placeholders are tracked by key, so one reached by two paths is scanned only once.
            var visited = new HashSet<string>();
            var queue = new Queue<string>();

            // All root placeholders seed the queue, so matches in root placeholders are found
            // before those in nested ones.
            var roots = provider.GetRootPlaceholders();
            foreach (var root in roots)
                queue.Enqueue(root);

            while (queue.Count > 0)
            {
                var placeholder = queue.Dequeue();
                if (visited.Contains(placeholder))
                    continue;

                visited.Add(placeholder);
                var components = provider.GetComponents(placeholder);

                // Components are checked in provider order, and the first match in breadth-first
                // order is returned even if deeper matches exist.
                foreach (var component in components)
                {
                    // Only the data source item's Id is compared, not its store or language.
                    if (component.DataSourceItem?.Id == itemId)
                        return component;

                    // Each component's child placeholders are queued behind the current level,
                    // which keeps the search breadth-first.
                    var childPlaceholders = provider.GetPlaceholders(component.Id);
                    foreach (var childPlaceholder in childPlaceholders)
                    {
                        if (!visited.Contains(childPlaceholder))
                            queue.Enqueue(childPlaceholder);
                    }
                }
            }

            return null;
        }

        public virtual async Task ExecuteAddComponentOperation(AddComponentOperation insertComponentOperation, global::Ixrovik.ComponentProviders.IComponentsProvider componentsProvider)
        {
            // The total timing is traced in the finally block, so it is recorded even when
            // creation throws.
            var totalStopwatch = Stopwatch.StartNew();
            try
            {
                var createStopwatch = Stopwatch.StartNew();
                // The provider creates the component from the requested placeholder, index, type,
                // id, name and shared-layout flag, and the returned component's id and name are
                // then copied onto the operation.
                var component = await componentsProvider.CreateComponent(insertComponentOperation.PlaceholderKey, insertComponentOperation.PlaceholderIndex, insertComponentOperation.ComponentTypeId, insertComponentOperation.ComponentId, insertComponentOperation.ComponentName, insertComponentOperation.AddToSharedLayout);
                TraceAddComponentProfile(insertComponentOperation, "provider-create-component", createStopwatch,
                    $"provider={componentsProvider?.GetType().Name} createdComponentId={component?.Id ?? "(null)"} createdComponentName=\"{component?.Name}\"");
                // A provider that returns nothing fails the whole operation with a generic
                // exception.
                if (component == null)
                    throw new Exception("Newly created component was not found.");

                // The operation takes the created id so that later history steps and focus refer
                // to the component that actually exists.
                insertComponentOperation.ComponentId = component.Id;

                var decorateStopwatch = Stopwatch.StartNew();
                insertComponentOperation.Title = "Create " + component.Name;
                // The description is the slash-joined ancestor path, and building it traces its
                // own profiling step.
                insertComponentOperation.Description = BuildComponentPath(component, componentsProvider, insertComponentOperation);
                insertComponentOperation.Focus = component.Id;
                insertComponentOperation.ComponentName = component.Name;
                TraceAddComponentProfile(insertComponentOperation, "decorate-operation", decorateStopwatch);
            }
            finally
            {
                TraceAddComponentProfile(insertComponentOperation, "execute-add-component-operation-total", totalStopwatch);
            }
        }

        protected virtual string ExecuteEditFieldOperation(EditFieldOperation editOperation)
        {
            // A non-null error is returned as the operation's result before any impersonation or
            // read happens.
            var executionUserName = ResolveExecutionUserName(editOperation, out var resolveError);
            if (resolveError != null)
                return resolveError;

            // A blank resolved name means an anonymous edit, so it runs in the current context.
            if (string.IsNullOrWhiteSpace(executionUserName))
                return ExecuteEditFieldOperationForCurrentUser(editOperation);

            // The impersonation scope covers the whole edit, including the save.
            using (ContentSubjects.ImpersonateAccount(executionUserName))
                return ExecuteEditFieldOperationForCurrentUser(editOperation);
        }

        /// <summary>
        /// Resolves the impersonation account for replayed edits: through the stored
        /// stable subject id against the current directory, or, when no id was recorded,
        /// through the stored originating name. The edit is re-pinned to the resolved
        /// entry's current id. A stored identity with no living, enabled match refuses.
        /// Without a directory, the stored name (or bare id) is used as-is. An edit with
        /// no recorded identity is anonymous.
        /// </summary>
        private static string ResolveExecutionUserName(EditFieldOperation editOperation, out string error)
        {
            // The error starts null, so every path that does not set it counts as success.
            error = null;
            if (editOperation == null)
                return null;

            // Without a directory the stored name is preferred, then the stored subject id. Both
            // may be blank, which the caller treats as anonymous.
            var directory = AmbientUserDirectory.Current;
            if (directory == null)
                return !string.IsNullOrWhiteSpace(editOperation.ExecutionUserName)
                    ? editOperation.ExecutionUserName
                    : editOperation.ExecutionSubjectId;

            UserDirectoryEntry resolved = null;
            // A stored subject id takes priority over a stored name, and the async lookup is
            // waited on synchronously.
            if (!string.IsNullOrWhiteSpace(editOperation.ExecutionSubjectId))
                resolved = directory.FindBySubjectIdAsync(editOperation.ExecutionSubjectId).GetAwaiter().GetResult();
            else if (!string.IsNullOrWhiteSpace(editOperation.ExecutionUserName))
                resolved = directory.FindByNameAsync(editOperation.ExecutionUserName).GetAwaiter().GetResult();

            // With neither identity recorded, the edit is anonymous and no error is set.
            if (string.IsNullOrWhiteSpace(editOperation.ExecutionSubjectId)
                && string.IsNullOrWhiteSpace(editOperation.ExecutionUserName))
                return null;

            // A recorded identity that finds no entry, or only a disabled one, refuses the edit
            // with an error.
            if (resolved == null || resolved.IsDisabled)
            {
                error = "The stored execution subject no longer exists or is disabled.";
                return null;
            }

            // The operation itself is changed to hold the entry's current subject id, so later
            // replays look up by that id.
            editOperation.ExecutionSubjectId = resolved.SubjectId;
            return resolved.UserName;
        }

        private string ExecuteEditFieldOperationForCurrentUser(EditFieldOperation editOperation)
        {
            // Every early return below is a user-facing error string, and the save result's error
            // is the final result.
            if (editOperation == null)
                return "Edit operation is null";

            if (editOperation.MainItem == null)
                return "Operation without main item";

            // Through the store: the item the operation's coordinate names, and the field
            // by id or by name, driving the store's own edit save.
            Ixrovik.Content.ContentItemDescriptor storeItem;
            // A recorded-target mismatch throws ContentWriteUnavailableException, and its message
            // becomes the operation's result.
            try { storeItem = GetContentItem(editOperation, editOperation.ItemId); }
            catch (Exception ex) { return ex.Message; }
            if (storeItem == null)
                return $"Item not found (ID: {editOperation.ItemId}, Language: {editOperation.MainItem.Language}, Version: {editOperation.MainItem.Version}). The item or version may not exist.";

            // Access is tri-state. False always denies, and null denies unless the item lacks a
            // required version, in which case the next check gives the more specific version
            // message.
            var mayEdit = ContractMayEdit(storeItem, ContentSubjects.DescribeAmbient());
            if (mayEdit == false || (mayEdit == null && !MissingRequiredVersion(storeItem)))
                return "Write access denied for item '" + storeItem.Path + "'.";

            // This check runs after the access check, so a null access answer on a version-less
            // item produces the version message instead of a denial.
            if (MissingRequiredVersion(storeItem))
                return $"Cannot edit fields on '{storeItem.Path}' (ID: {storeItem.Id.ToString("B").ToUpperInvariant()}) in language '{storeItem.LanguageName}' because it has no versions. Create a version first.";

            var fieldIdStr = editOperation.FieldId;
            // Without a field id or a field name there is nothing to resolve.
            if (fieldIdStr == Guid.Empty && string.IsNullOrWhiteSpace(editOperation.FieldName))
                return "FieldId/FieldName missing";

            // The item name is set before the field lookup, so it is recorded even when the field
            // is not found.
            editOperation.ItemName = storeItem.Name;

            // An id is passed braced so that FieldDefinitionOf takes its id path, while a name is
            // passed as given.
            var field = FieldDefinitionOf(storeItem, fieldIdStr != Guid.Empty ? ContentIdFormat.Braced(fieldIdStr) : editOperation.FieldName);
            if (field == null)
                return fieldIdStr != Guid.Empty
                    ? $"Field not found (FieldId: {ContentIdFormat.Braced(fieldIdStr)}) on item '{storeItem.Path}'."
                    : $"Field not found (FieldName: '{editOperation.FieldName}') on item '{storeItem.Path}'.";

            // These two type keys are refused before the media check and before anything is
            // recorded.
            if (field.TypeKey == "embedded items " || field.TypeKey == "content parts")
            {
                return "Editing embedded items / content parts not supported.";
            }

            // The media check sees the store, the field's media facts and the new value, and any
            // refusal message stops the edit.
            var mediaRefusal = StoreMediaFields.Refusal(storeItem.StoreId, StoreMediaFields.FactsOf(field), editOperation.Value);
            if (mediaRefusal != null)
                return mediaRefusal;

            // The operation's name, title, type and focus are taken from the resolved field. Focus
            // joins the item id and field id with a colon.
            editOperation.FieldName = field.Name;
            editOperation.Title = EditHistoryLabels.ForFieldEdit(storeItem.Name, editOperation.FieldName);
            editOperation.FieldType = field.TypeKey;
            editOperation.Focus = storeItem.Id.ToString() + ":" + field.Id.ToString();

            // The loaded coordinate is pinned before the save, so a replay that loads a different
            // coordinate throws instead of saving.
            CaptureRecordedTarget(editOperation, storeItem);
            using (new TrackEditOperationDisabler())
            {
                return SaveAtStoreReadJustBefore(editOperation, storeItem);
            }
        }

        /// <summary>
        /// Saves the operation through the store's edit backend, read just before the save
        /// itself: the loaded target binding names the store's own revision, which is recorded
        /// on the operation as the expected coordinate and revision for the save. The contract
        /// result's own error is the user-facing reason.
        /// </summary>
        private string SaveAtStoreReadJustBefore(EditFieldOperation editOperation, Ixrovik.Content.ContentItemDescriptor item)
        {
            // Without a contract dispatcher the save is refused with the registry message.
            var contract = ContractDispatcher;
            if (contract == null)
                return NoContractRegistry("saved");

            var storeBackend = OwnOrAmbientBackendOf(item.StoreId);
            var contractRef = ContractRefOf(item.StoreId, item.Id, item.LanguageName, item.Version);
            // A backend without an editable face, or a missing contract reference, refuses the
            // save for that store.
            if (storeBackend?.Editable == null || contractRef == null)
                return ContractEditDispatcher.NoStoreRefusal(item.StoreId, "saved");

            EditingView loaded;
            // The editing view is read synchronously just before the save. A failing read returns
            // its message and saves nothing.
            try { loaded = storeBackend.Editable.LoadForEditingAsync(contractRef).ConfigureAwait(false).GetAwaiter().GetResult(); }
            catch (Exception ex) { return $"The store '{item.StoreId}' could not read the item for editing ({ex.Message}); nothing was saved."; }
            // An unreadable item gives the store's refusal for the serving person when there is
            // one, and otherwise a reload message.
            if (loaded == null)
                return PersonReadRoute.StoreRefusalFor(item.StoreId, PersonReadRoute.ServingPerson())
                    ?? "The item is no longer readable at that coordinate. Reload before editing.";
            // A view without a revision, or one whose reference is moving, is treated as
            // read-only, and its own reason is preferred.
            if (loaded.Revision == null || loaded.Reference.IsMoving)
                return loaded.ReadOnlyReason ?? ContractEditDispatcher.NoViewRefusal(item.StoreId, "saved");

            // The expected coordinate takes the locale from the freshly loaded reference and the
            // version from the backend's persisted form of the loaded version, not from the
            // earlier store read.
            editOperation.ExpectedCoordinate = new ContentEditCoordinate(
                new ContentItemAddress(item.StoreId, item.Id),
                loaded.Reference.Locale,
                storeBackend.Editable.PersistedVersionOf(loaded.Reference.Version));
            // The expected revision comes from this same load. Both expectations are set on the
            // operation before TrySaveAsync, which runs with undo and redo false; its Error is
            // returned as the result.
            editOperation.ExpectedRevision = loaded.Revision.Value;
            return contract.TrySaveAsync(editOperation, undo: false, redo: false)
                .ConfigureAwait(false).GetAwaiter().GetResult().Error;
        }

        /// <summary>
        /// The progress variant passes its context straight through to the store copy.
        /// </summary>
        protected virtual Task<string> ExecuteCopyItemsOperationWithProgressAsync(CopyItemsOperation copyItemsOperation, bool isRedo, LongRunningOperationContext context)
            => CopyOnStoreAsync(copyItemsOperation, isRedo, context);

        /// <summary>
        /// Runs the store copy with no progress context and returns its error string as the
        /// message.
        /// </summary>
        protected virtual async Task<(bool success, string message)> ExecuteCopyItemsOperationAsync(CopyItemsOperation copyItemsOperation, bool isRedo)
        {
            var error = await CopyOnStoreAsync(copyItemsOperation, isRedo, null);
            return (error != null, error);
        }

        /// <summary>
        /// The progress variant passes its context straight through to the store clone.
        /// </summary>
        protected virtual Task<string> ExecuteCloneItemsOperationWithProgressAsync(CloneItemsOperation cloneItemsOperation, bool isRedo, LongRunningOperationContext context)
            => CloneOnStoreAsync(cloneItemsOperation, isRedo, context);

        /// <summary>
        /// Runs the store clone with no progress context and returns its error string as the
        /// message.
        /// </summary>
        protected virtual async Task<(bool success, string message)> ExecuteCloneItemsOperationAsync(CloneItemsOperation cloneItemsOperation, bool isRedo)
        {
            var error = await CloneOnStoreAsync(cloneItemsOperation, isRedo, null);
            return (error != null, error);
        }
    }
}
