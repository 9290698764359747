using System;
using System.IO;
using System.Text.Json;
using System.Web;
using System.Threading.Tasks;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using HtmlAgilityPack;
using Ixrovik;
using Ixrovik.Hosting;
using Ixrovik.Providers;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Ixrovik.Utils;
using Ixrovik.Globalization;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Explains why a create is refused: no store registry, no named parent, no named type, an unreadable parent,
        /// a store that does not declare the create, or a parent version the store does not create under.
        /// </summary>
        private string UnqualifiedCreateRefusal(CreateItemOperation create, Ixrovik.Security.ContentSubject subject)
        {
            if (_contentStores == null || ContractDispatcher == null)
            {
                return NoContractRegistry("created");
            }

            // Guid.Empty is treated as no parent at all; the parent's language, version and
            // database are taken from MainItem, so it must be present too.
            if (create.MainItem == null || create.ParentId == Guid.Empty)
            {
                return "The create names no parent item; nothing was created.";
            }

            // A branch id of Guid.Empty counts the same as no branch id, so a create naming only
            // an empty branch has no type.
            if (string.IsNullOrWhiteSpace(create.TypeKey) && create.TemplateId == Guid.Empty
                && create.BranchId.GetValueOrDefault() == Guid.Empty)
            {
                return "The create names no type; nothing was created.";
            }

            ContentItemDescriptor parent = GetContentItem(
                new ItemDescriptor(create.ParentId, create.MainItem.Language, create.MainItem.Version)
                {
                    Database = create.MainItem.Database
                },
                subject);
            // An id other than the one asked for counts as unreadable, as does an item with no
            // store id, since the store id is needed to find the backend.
            if (parent == null || parent.Id != create.ParentId || string.IsNullOrWhiteSpace(parent.StoreId))
            {
                return "The parent item of this create cannot be read; nothing was created.";
            }

            // A branch id, even with a type key or template also set, makes this a branch; the
            // store must declare Branch rather than Create for the refusal check below.
            ContentOperation operation = create.BranchId.GetValueOrDefault() != Guid.Empty
                ? ContentOperation.CreateFromBranch
                : ContentOperation.Create;
            ContentBackend backend = OwnBackendOf(parent.StoreId);
            if (backend?.Mutations == null || !backend.Capabilities.Supports(operation))
            {
                return ContractEditDispatcher.UndeclaredRefusal(parent.StoreId, operation, "created");
            }

            // Reached only after every other refusal cause is ruled out, so the version mismatch
            // is the one cause left and is named without being checked here.
            return "The parent item's version in store '" + parent.StoreId + "' is not one the store creates under (a version-0 parent on a store that keeps versions); nothing was created.";
        }

        /// <summary>
        /// Whether a change settled on the given content path is one of the page-component operations the
        /// replacement actions carry: adding components from an item's rendering parameters, linking and
        /// unlinking them, and moving and removing rendering placements. These are the operations that rewrite
        /// a page's composition and are therefore the ones the authoring gates are refused against.
        /// </summary>
        private static bool IsPageComponentOperation(EditOperation operation)
        {
            return operation is AddComponentOperation
                || operation is LinkComponentOperation
                || operation is MoveComponentsOperation
                || operation is RemoveComponentsOperation
                || operation is DuplicateComponentsOperation
                || operation is PasteComponentsOperation
                || operation is ConvertToSharedOperation
                || operation is RenameComponentOperation
                || operation is UpdateRenderingParametersOperation
                || operation is UpdateRenderingRulesOperation
                || operation is ConvertComponentOperation;
        }

        /// <summary>
        /// The authoring gate for a page-component operation: whether the requesting user holds write access
        /// to the page the operation acts on, in the language and at the version it acts on.
        /// </summary>
        /// <returns>
        /// Null when the operation is not a page composition change or the acting account may write to the page;
        /// otherwise a human-readable refusal naming the user, the page and the language.
        /// </returns>
        private string PageComponentWriteRefusal(EditOperation operation, ContentItemDescriptor loadedPage, Ixrovik.Security.ContentSubject subject)
        {
            if (operation == null || !IsPageComponentOperation(operation))
            {
                return null;
            }

            bool writer = false;
            // When the page cannot be identified, writer stays false and the operation is refused,
            // not let through.
            if (TryPageCoordinateOf(operation, loadedPage, out string storeId, out Guid pageId, out string locale, out int version, out string label))
            {
                // The page's store id is mapped to its contract store id when one exists;
                // otherwise the store id is kept as it stands.
                storeId = ContractStoreIdOf(storeId) ?? storeId;
                try
                {
                    ContentBackend backend = OwnOrAmbientBackendOf(storeId);
                    // The check runs under the captured subject, so access is judged for the
                    // requesting user and not the ambient account of the calling thread.
                    writer = backend?.Access != null && UnderCapturedSubject(subject, () => MayWritePage(backend, storeId, pageId, locale, version));
                }
                catch (Exception)
                {
                    writer = false;
                }
            }

            if (writer)
            {
                return null;
            }

            // The name falls back from the captured subject to the ambient subject to the
            // operation's user, and may end up null in the message.
            string userName = subject?.UserName ?? Ixrovik.Security.ContentSubjects.DescribeAmbient()?.UserName ?? operation.User?.Name;
            // Without a resolved page id, the main item's raw id string is shown, or an empty
            // string when there is none.
            string pageReference = pageId == Guid.Empty ? (operation.MainItem?.Id ?? string.Empty) : ContentIdFormat.Braced(pageId);

            return $"'{userName}' does not have write access to the page '{label}' ({pageReference}) in language '{locale}', so its components cannot be changed.";
        }

        /// <summary>
        /// The create gate for a convert of a component into a shared folder: whether the acting account may
        /// create content in the folder the operation names. A folder that cannot be resolved is refused.
        /// </summary>
        private string SharedFolderCreateRefusal(EditOperation operation, ContentItemDescriptor loadedPage, Ixrovik.Security.ContentSubject subject)
        {
            if (!(operation is ConvertToSharedOperation convert))
            {
                return null;
            }

            bool creator = false;
            // Only the store and locale of the page are used; the folder is checked in the page's
            // language.
            if (TryPageCoordinateOf(operation, loadedPage, out string storeId, out _, out string pageLocale, out _, out _))
            {
                storeId = ContractStoreIdOf(storeId) ?? storeId;
                try
                {
                    ContentBackend backend = OwnOrAmbientBackendOf(storeId);
                    creator = backend?.Access != null && UnderCapturedSubject(subject, () =>
                    {
                        ContentRef folder = SharedFolderOf(backend, storeId, convert.TargetFolderId, pageLocale);
                        // A folder that cannot be resolved gives false, so the convert is refused,
                        // not allowed.
                        return folder != null && Ixrovik.Security.ContentCreationGate.AdmitsUnder(backend.Access, folder, null);
                    });
                }
                catch (Exception)
                {
                    creator = false;
                }
            }

            if (creator)
            {
                return null;
            }

            string userName = subject?.UserName ?? Ixrovik.Security.ContentSubjects.DescribeAmbient()?.UserName ?? operation.User?.Name;
            return $"'{userName}' may not create content in the shared folder '{convert.TargetFolderId}', so the component cannot be moved there.";
        }

        /// <summary>
        /// The folder a convert is refused into, named by id, full path or short id.
        /// An id names the item outright, in the page's language; anything else is resolved through the
        /// backend's browse contract. Null when no folder is named or it is not there.
        /// </summary>
        private static ContentRef SharedFolderOf(ContentBackend backend, string storeId, string target, string pageLocale)
        {
            // An invariant, empty or wildcard page locale falls back to the backend's default
            // locale; if that is empty or a wildcard too, nothing is resolved.
            string language = IsNamelessLanguage(pageLocale) || pageLocale == "*" ? backend.DefaultLocale : pageLocale;
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(language) || language == "*")
            {
                return null;
            }

            // A target that parses as a Guid is taken as an id and never sent to the browse
            // contract, even if a path could read the same way; Guid.Empty names no folder.
            if (Guid.TryParse(target, out Guid folderId))
            {
                return folderId == Guid.Empty ? null : new ContentRef(storeId, folderId, language, VersionSelector.Current);
            }

            // With no browse contract on the backend, a path or short id resolves to null and so
            // is refused.
            ContentRef resolved = backend.Browse?.Resolve(storeId, target, language);
            // Only the item id of the resolved reference is kept; the store, language and version
            // are re-stamped from the caller.
            return resolved == null ? null : new ContentRef(storeId, resolved.ItemId, language, VersionSelector.Current);
        }

        /// <summary>
        /// Write access to the page a component of it was operating on, resolved against its exact
        /// coordinate on the provider the page itself lives on.
        /// </summary>
        private static bool MayWritePage(ContentBackend backend, string storeId, Guid pageId, string locale, int version)
        {
            bool namelessLanguage = IsNamelessLanguage(locale);
            // The invariant language is addressed by the literal "(invariant)" coordinate, not by
            // the empty or invariant name the page carried.
            ContentRef coordinate = EditorContractMutations.ExactCoordinate(backend, storeId, pageId, namelessLanguage ? "(invariant)" : locale, version);
            // An item that is mid-move is refused even if the user could otherwise edit it.
            if (coordinate == null || coordinate.IsMoving)
            {
                return false;
            }

            if (!backend.Access.MayEdit(coordinate, null))
            {
                return false;
            }

            // Locale write access is checked only for a named language; for an invariant page,
            // edit access alone is enough.
            return namelessLanguage || backend.Access.MayWriteLocale(coordinate, null);
        }

        private static bool IsNamelessLanguage(string locale)
        {
            // Empty and null both count as invariant, as does any name ContentLocales.IsInvariant
            // accepts.
            return string.IsNullOrEmpty(locale) || ContentLocales.IsInvariant(locale);
        }

        /// <summary>
        /// Identifies the page a component operation acts on from the loaded page, falling back to the
        /// coordinate the operation expects and then to its main item. Returns false when the operation
        /// does not name its item at all.
        /// </summary>
        private static bool TryPageCoordinateOf(EditOperation operation, ContentItemDescriptor loadedPage, out string storeId, out Guid pageId, out string locale, out int version, out string label)
        {
            // The out values are set first so every return path leaves them defined, even when
            // false is returned.
            storeId = string.Empty;
            pageId = Guid.Empty;
            locale = string.Empty;
            version = 0;
            label = string.Empty;

            if (loadedPage != null)
            {
                storeId = loadedPage.StoreId;
                pageId = loadedPage.Id;
                locale = loadedPage.LanguageName ?? string.Empty;
                version = loadedPage.Version;
                // The label prefers the loaded page's path, then the operation's main item path.
                label = loadedPage.Path ?? operation.MainItemPath ?? string.Empty;
            }
            else
            {
                // The expected coordinate is preferred over MainItem because it carries a parsed
                // id, locale and version of its own.
                ContentEditCoordinate coordinate = operation.ExpectedCoordinate;
                ItemDescriptor item = operation.MainItem;

                label = operation.MainItemPath ?? string.Empty;

                if (coordinate != null)
                {
                    storeId = coordinate.Item.StoreId;
                    pageId = coordinate.Item.ItemId;
                    locale = coordinate.Locale ?? string.Empty;
                    version = coordinate.Version;
                }
                else
                {
                    // A main item whose id is not a Guid cannot name the page, so the operation is
                    // treated as naming nothing.
                    if (item == null || !Guid.TryParse(item.Id, out pageId))
                    {
                        return false;
                    }

                    storeId = item.Database ?? string.Empty;
                    locale = item.Language ?? string.Empty;
                    version = item.Version;
                }
            }

            if (string.IsNullOrWhiteSpace(label) && pageId != Guid.Empty)
            {
                label = ContentIdFormat.Braced(pageId);
            }

            // A negative version, an empty store, an empty page id, or a named locale that is
            // blank or "*" all make the coordinate unusable.
            return !string.IsNullOrWhiteSpace(storeId)
                && pageId != Guid.Empty
                && version >= 0
                && (IsNamelessLanguage(locale) || (!string.IsNullOrWhiteSpace(locale) && locale != "*"));
        }

        /// <summary>
        /// Records a write the store stopped part-way as a failed operation row. Redos, operations already
        /// recorded and operations that are not persisted are left as they are; the error is returned either way.
        /// </summary>
        private string RecordStoppedWrite(EditOperation operation, EditOperation existingOp, bool isRedo, bool persist, string error)
        {
            // A convert that wrote part-way is told apart from one that changed nothing by its conversion journal.
            bool conversionPartlyApplied = operation is ConvertComponentOperation partConvert
                && partConvert.Journal != null && partConvert.Journal.Count > 0;

            // A row is written only for a first run that is persisted and not already recorded,
            // and only if the history calls it stopped or a convert's journal shows it wrote
            // part-way.
            if (isRedo || existingOp != null || !persist || (!ContractHistory.IsStoppedRow(operation) && !conversionPartlyApplied))
            {
                return error;
            }

            operation.ExecutionStatus = "failed";
            operation.ExecutionCompleted = DateTime.UtcNow;
            operation.StatusMessage = "Failed";
            operation.ErrorMessage = error;
            // Undo support is set up before CanUndo, which reads UndoSupported; an undone row
            // never offers undo.
            UndoSupportHelper.PopulateUndoSupport(operation, null);
            operation.CanUndo = !operation.Undone && operation.UndoSupported;

            try
            {
                // If adding the row throws, no broadcast is sent, so listeners never hear of a row
                // that was not stored.
                _store.AddEditOperation(operation);
            }
            catch (Exception recordException)
            {
                // The failure itself is still the one to report.
                try
                {
                    _traceLog.Error<EditService>(
                        "[Ixrovik] The row of a write the store stopped part-way was not recorded: " + error,
                        recordException);
                }
                catch
                {
                    // Diagnostics only
                }

                return error;
            }

            BroadcastEditOp(operation);

            return error;
        }

        private async Task<string> CopyOnStoreAsync(CopyItemsOperation operation, bool isRedo, LongRunningOperationContext context)
        {
            if (ContractDispatcher == null)
            {
                return NoContractRegistry("copied");
            }
            // A redo of an already recorded copy row is replayed from that row before the source
            // checks, which apply only to a first run.
            if (isRedo && ContractEditDispatcher.IsMembers14Row(operation))
            {
                return await RedoPositionedCopyAsync(operation, context);
            }
            if (operation.SourceItemIds == null || operation.SourceItemIds.Count == 0)
            {
                return "At least one source item ID is required";
            }
            // An empty target parent means place beside the sources; the copy stops only when that
            // placement gives an error string.
            if (operation.TargetParentId == Guid.Empty && await PlaceBesideSourcesAsync(operation) is string placementError)
            {
                return placementError;
            }
            // With no target index, copies go under the parent in its own order; one or many
            // sources with an index use separate paths.
            if (!operation.TargetIndex.HasValue)
            {
                return await CopyToParentAsync(operation, context);
            }
            return operation.SourceItemIds.Count == 1
                ? await CopyOneToPositionAsync(operation, context)
                : await CopyManyToPositionAsync(operation, context);
        }

        private async Task<string> CloneOnStoreAsync(CloneItemsOperation operation, bool isRedo, LongRunningOperationContext context)
        {
            if (ContractDispatcher == null)
            {
                return NoContractRegistry("cloned");
            }
            if (isRedo && ContractEditDispatcher.IsPositionedCloneRow(operation))
            {
                return await RedoPositionedCloneAsync(operation, context);
            }
            // The setting defaults to true, so cloning is on unless the host turns it off; redos
            // of positioned clone rows still run even when it is off.
            if (!Ixrovik.Hosting.HostSettings.GetBoolSetting("ItemCloning.Enabled", true))
            {
                return "Item cloning is disabled (ItemCloning.Enabled = false in the host configuration).";
            }
            if (operation.SourceItemIds == null || operation.SourceItemIds.Count == 0)
            {
                return "At least one source item ID is required";
            }
            return operation.TargetIndex.HasValue
                ? await CloneToPositionAsync(operation, context)
                : await CloneToParentAsync(operation, context);
        }

        private static string NoContractRegistry(string participle)
        {
            return "No content store registry is composed on this host, so there is no store to write on; nothing was " + participle + ".";
        }

        /// <summary>
        /// Reads the target parent and the sources of a copy or clone from the parent's store, refuses missing
        /// sources, sources placed under their own descendants and versions the store does not settle, and
        /// proposes names that are unique among the parent's listed children.
        /// </summary>
        private async Task<(PlacementSet Set, string Error)> LoadPlacementSetAsync(EditOperation operation, Guid targetParentId, IReadOnlyList<Guid> sourceIds, string requestedName, bool clone)
        {
            string verb = clone ? "clone" : "copy";
            string participle = clone ? "cloned" : "copied";

            // Version 0 is passed here and for sources, so the store picks which version is read.
            var targetParent = ReadStoreItemById(OperationStore(operation), targetParentId, operation.MainItem?.Language, 0);
            if (targetParent == null)
            {
                return (null, "Target parent item not found");
            }

            // A source is read under the target parent's store, not the host's default one.
            var entries = sourceIds.Select(id => (id, item: ReadStoreItemById(targetParent.StoreId, id, targetParent.LanguageName, 0))).ToList();
            // Every source is checked before anything is refused, so one message lists all missing
            // sources and self-descendant targets together.
            var failures = entries.Select(entry => entry.item != null
                    ? IsDescendant(targetParent, entry.item) ? $"Cannot {verb} item '{entry.item.Name}' to one of its own descendants" : null
                    : $"Source item not found: {entry.id}")
                .Where(message => message != null).ToList();
            if (failures.Count > 0)
            {
                // A clone failure gets a leading summary; a copy failure is just the joined
                // messages, for example "Source item not found: ...; Cannot copy item 'A' to one
                // of its own descendants".
                return (null, clone ? "Failed to clone any items. Errors: " + string.Join("; ", failures) : string.Join("; ", failures));
            }

            var sources = entries.Select(entry => entry.item).ToList();

            // A copy or clone may only come from and go to a version the store settles.
            var readFrom = sources.Cast<ContentItemDescriptor>().Prepend(targetParent)
                .FirstOrDefault(item => !CreateAdmitsParentVersion(item.Version, item.StoreId));
            if (readFrom != null)
            {
                return (null, $"'{readFrom.Name}' has no version in '{readFrom.LanguageName}' to {verb} at; nothing was {participle}.");
            }

            // A requested name is given to every source, so UniqueNamesInOrder must set the copies
            // apart, for example "Page", "Page 1".
            var proposed = sources.Select(source => !string.IsNullOrEmpty(requestedName) ? requestedName : source.Name);
            var siblings = await ContractChildrenOfAsync(targetParent);
            var names = UniqueNamesInOrder(proposed, siblings);
            // A null result means the children could not be listed; the copy is refused, not risk
            // duplicate names.
            if (names == null)
            {
                return (null, $"The store did not list what is already in '{targetParent.Name}', so the {(clone ? "clones" : "copies")} " +
                    $"cannot be given names that are unique there; nothing was {participle}.");
            }

            return (new PlacementSet(targetParent, sources, names), null);
        }

        /// <summary>
        /// Stamps a copy row as it was actually written: the title and description are built from the copies read
        /// back from the store.
        /// </summary>
        private async Task StampCopyRowAsync(CopyItemsOperation operation, PlacementSet set, IReadOnlyList<Guid> copies, string incomplete, LongRunningOperationContext context)
        {
            var targetParent = set.Parent;
            var names = set.Names;
            // Each copy is read back at its own source's language and version, so copies and
            // Sources must line up by index.
            var stored = copies.Select((id, i) => ReadStoreItemById(targetParent.StoreId, id, set.Sources[i].LanguageName, set.Sources[i].Version)).ToList();
            operation.CreatedItemIds = copies.ToList();
            // One source copied under its own parent, by parent id or by listing, is called a
            // duplicate, not a copy to a parent.
            bool singleCopy = stored.Count <= 1 && operation.SourceItemIds.Count == 1 && (set.Sources[0].ParentId == targetParent.Id || await IsListedUnderAsync(set.Sources[0], targetParent));
            operation.Title = singleCopy ? $"Duplicate '{(stored.Count == 1 ? stored[0]?.Name : null) ?? names[0]}'"
                : stored.Count == 1 || (stored.Count == 0 && set.Sources.Count == 1) ? $"Copy '{(stored.Count == 1 ? stored[0]?.Name : null) ?? names[0]}' to '{targetParent.Name}'"
                : $"Copy {(stored.Count == 0 ? set.Sources.Count : stored.Count)} items to '{targetParent.Name}'";
            if (copies.Count > 0)
            {
                operation.Focus = copies[0].ToString();
            }
            var descriptionLines = new List<string>();
            if (stored.Count == 1)
            {
                descriptionLines.Add(stored[0]?.Path ?? string.Empty);
            }
            else
            {
                descriptionLines.Add("To: " + targetParent.Path);
                var copiedNamesSummary = SummarizeList(stored.Select((copy, i) => copy?.Name ?? names[i]), 5);
                if (!string.IsNullOrEmpty(copiedNamesSummary))
                {
                    descriptionLines.Add("Created: " + copiedNamesSummary);
                }
            }
            if (incomplete != null)
            {
                // Only one error is ever counted, whatever incomplete holds.
                operation.Title += " (1 error(s))";
                descriptionLines.Add("Errors: " + incomplete);
            }
            operation.Description = string.Join("\n", descriptionLines);
            // Undo is offered even when no copies were read back.
            operation.CanUndo = true;
            context?.ReportProgress(100, $"Copied {stored.Count} item(s)", stored.Count, set.Sources.Count);
        }

        /// <summary>
        /// Stamps a clone row as it was actually written - read back from the store rather than tallied
        /// from what the callers computed.
        /// </summary>
        private void StampCloneRow(CloneItemsOperation operation, PlacementSet set, LongRunningOperationContext context)
        {
            var targetParent = set.Parent;
            var names = set.Names;
            // Clones are read back in the parent's language at version 0, not in each source's
            // language.
            var stored = (operation.CreatedItemIds ?? new List<Guid>()).Select(id => ReadStoreItemById(targetParent.StoreId, id, targetParent.LanguageName, 0)).ToList();
            operation.Title = stored.Count == 1
                ? $"Clone '{stored[0]?.Name ?? names[0]}' to '{targetParent.Name}'"
                : $"Clone {stored.Count} items to '{targetParent.Name}'";
            var descriptionLines = new List<string>();
            if (stored.Count == 1)
            {
                descriptionLines.Add(stored[0]?.Path ?? string.Empty);
            }
            else
            {
                descriptionLines.Add("To: " + targetParent.Path);
                var clonedNamesSummary = SummarizeList(
                    stored.Select((clone, i) => clone?.Name ?? (i < names.Count ? names[i] : null)), 5);
                if (!string.IsNullOrEmpty(clonedNamesSummary))
                {
                    descriptionLines.Add("Created: " + clonedNamesSummary);
                }
            }
            operation.Description = string.Join("\n", descriptionLines);
            // Undo is offered only when at least one clone was read back.
            operation.CanUndo = stored.Count > 0;
            context?.ReportProgress(100, $"Cloned {stored.Count} item(s)", stored.Count, set.Sources.Count);
        }

        /// <summary>
        /// The coordinate a loaded item answers at: its store, id, language and version.
        /// </summary>
        private static ContentEditCoordinate CoordinateOfLoaded(ContentItemDescriptor item)
        {
            return new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version);
        }

        /// <summary>
        /// Places moved or pasted items at the requested index under the parent through the contract dispatcher.
        /// Each failure is returned as a list of one, so the caller's existing single-error handling keeps working.
        /// </summary>
        private List<string> PlaceOrReorder(ContentItemDescriptor parent, int index, List<ContentItemDescriptor> items)
        {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null)
            {
                return new List<string> { NoContractRegistry("moved") };
            }

            // The single-item path is used only for a reorder among the parent's own children;
            // anything else, including a move in, goes through the many-item path.
            if (items.Count == 1 && items[0] != null && items[0].Id != parent.Id && items[0].ParentId == parent.Id)
            {
                return PlaceOneThroughContract(dispatcher, parent, index, items[0]);
            }

            return PlaceManyThroughContract(dispatcher, parent, index, items);
        }

        private static List<string> PlaceOneThroughContract(ContractEditDispatcher dispatcher, ContentItemDescriptor parent, int index, ContentItemDescriptor item)
        {
            var placed = dispatcher
                .TryPlaceAsync(CoordinateOfLoaded(item), CoordinateOfLoaded(parent), index).GetAwaiter().GetResult();
            if (placed.Error != null)
            {
                return new List<string> { placed.Error };
            }

            return new List<string>();
        }

        /// <summary>
        /// Books a publication schedule for the item through the contract dispatcher and, when it is settled,
        /// stamps the page, item, title and description onto the operation. Returns the dispatcher's error, if any.
        /// </summary>
        private async Task<(bool Continue, string Error)> TryRoutedSchedulePublicationAsync(SchedulePublicationOperation operation, Ixrovik.Security.ContentSubject executionAccount)
        {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null)
            {
                return (true, NoContractRegistry("booked"));
            }

            // The target item is read without the execution account, while the page is read under
            // it.
            var item = GetContentItem(operation.Item);
            if (item == null)
            {
                return (true, "Item not found");
            }

            // The page is read before the dispatch, so a page that cannot be read still lets the
            // booking go ahead; only MainItem is left unchanged.
            var page = GetContentItem(operation.MainItem, executionAccount);
            var settled = await dispatcher.TrySchedulePublicationAsync(operation, new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version));
            if (settled.Error == null)
            {
                if (page != null)
                {
                    operation.MainItem = ItemDescriptors.From(page);
                    operation.MainItemPath = DisplayPathOf(page);
                }
                operation.ItemId = item.Id;
                operation.Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
                {
                    Database = item.StoreId
                };
                operation.Title = (string.Equals(operation.Action, "unpublish", StringComparison.Ordinal)
                        ? "Schedule unpublish of "
                        : "Schedule publish of ") + item.Name;
                operation.Description = DisplayPathOf(item) + "\n" + BookingLine(operation.Action, operation.At, operation.Scope, item.LanguageName, item.Version);
                operation.Focus = item.Id.ToString();
            }
            // Continue is always true; the caller learns of a failure only from Error.
            return (true, settled.Error);
        }

        /// <summary>
        /// Cancels a publication schedule for the item through the contract dispatcher and, when it is settled,
        /// stamps the page, item, title and description onto the operation. Returns the dispatcher's error, if any.
        /// </summary>
        private async Task<(bool Continue, string Error)> TryRoutedCancelPublicationScheduleAsync(CancelPublicationScheduleOperation operation, Ixrovik.Security.ContentSubject executionAccount)
        {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null)
            {
                return (true, NoContractRegistry("cancelled"));
            }

            var item = GetContentItem(operation.Item);
            if (item == null)
            {
                return (true, "Item not found");
            }

            var page = GetContentItem(operation.MainItem, executionAccount);
            var settled = await dispatcher.TryCancelPublicationScheduleAsync(operation, new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version));
            if (settled.Error == null)
            {
                if (page != null)
                {
                    operation.MainItem = ItemDescriptors.From(page);
                    operation.MainItemPath = DisplayPathOf(page);
                }
                operation.ItemId = item.Id;
                operation.Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
                {
                    Database = item.StoreId
                };
                operation.Title = (string.Equals(operation.Action, "unpublish", StringComparison.Ordinal)
                        ? "Cancel scheduled unpublish of "
                        : "Cancel scheduled publish of ") + item.Name;
                // The booking line is added only when the cancel names a time.
                operation.Description = DisplayPathOf(item) + (operation.At.HasValue ? "\n" + BookingLine(operation.Action, operation.At.Value, operation.Scope, item.LanguageName, item.Version) : string.Empty);
                operation.Focus = item.Id.ToString();
            }
            return (true, settled.Error);
        }

        private static string BookingLine(string action, DateTime at, string scope, string language, int version)
        {
            string label = string.Equals(action, "unpublish", StringComparison.Ordinal) ? "Unpublish at: " : "Publish at: ";
            // The time is shown in UTC to the minute; a Local or Unspecified time is converted
            // first.
            string when = at.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
            // Only "locale" and "version" scopes, matched by exact case, add a target; any other
            // scope adds nothing.
            string target = string.Equals(scope, "locale", StringComparison.Ordinal) ? " (" + language + ")"
                : string.Equals(scope, "version", StringComparison.Ordinal) ? " (" + language + ", version " + version.ToString(CultureInfo.InvariantCulture) + ")"
                : string.Empty;
            return label + when + target;
        }

        /// <summary>
        /// Writes the item's publishing restrictions through the contract dispatcher and, when it is settled,
        /// stamps the page, item, title and description onto the operation. Returns the dispatcher's error, if any.
        /// </summary>
        private async Task<(bool Continue, string Error)> TryRoutedPublishingRestrictionsAsync(SetPublishingRestrictionsOperation operation, Ixrovik.Security.ContentSubject executionAccount)
        {
            var dispatcher = ContractDispatcher;
            if (dispatcher == null)
            {
                return (true, NoContractRegistry("written"));
            }

            var item = GetContentItem(operation.Item);
            if (item == null)
            {
                return (true, "Item not found");
            }

            var page = GetContentItem(operation.MainItem, executionAccount);
            var settled = await dispatcher.TrySetPublishingRestrictionsAsync(operation, new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version));
            if (settled.Error == null)
            {
                if (page != null)
                {
                    operation.MainItem = ItemDescriptors.From(page);
                    operation.MainItemPath = DisplayPathOf(page);
                }
                operation.ItemId = item.Id;
                operation.Item = new ItemDescriptor(item.Id, item.LanguageName, item.Version)
                {
                    Database = item.StoreId
                };
                operation.Title = "Change publishing restrictions of " + item.Name;
                var descriptionLines = new List<string> { DisplayPathOf(item) };
                descriptionLines.AddRange(RestrictionLines(operation));
                operation.Description = string.Join("\n", descriptionLines);
                operation.Focus = item.Id.ToString();
            }
            return (true, settled.Error);
        }
    }
}
