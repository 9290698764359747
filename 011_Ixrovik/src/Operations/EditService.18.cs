/*
 * Resolves what editor fields display (a link's referrer name and a lookup field's dropdown
 * options) and replays clone, copy, redo and delete operations through the contract dispatcher.
 * The redo and delete helpers return a pair: the first element says whether the contract path took
 * the operation, and the second element carries its error text. A first element of false leaves
 * the operation to the caller. Progress goes to an optional context and is skipped when that
 * context is null. Delete also rewrites the operation's title, description and main-item fields
 * from the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.EditorModel;
using Ixrovik.Security;
using Ixrovik.Utils;

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Returns the name of the first item that refers to medium, read as executionAccount, or
        /// that item's braced id when it has no name. Returns null when no browse route exists, no
        /// referrer is found, or the read fails.
        /// </summary>
        private async Task<string> ResolveLinkDisplayNameAsync(ContentRef medium, string storeId, ContentSubject executionAccount)
        {
            // The person read route is tried first, and the store's own backend is the fallback.
            var browse = PersonReadRoute.Resolve(ContentReads, storeId)?.Browse ?? OwnBackendOf(storeId)?.Browse;
            if (browse == null)
            {
                return null;
            }
            // #1874: an author may address their audience; a viewer may not. Resolve the row under that posture or not at all.
            try
            {
                // A page size of 1 is enough because only the first referrer row is used.
                var answer = await UnderCapturedSubject(
                    executionAccount,
                    () => browse.ReferrersAnswerAsync(medium, ContentLinkPageRequest.First(1))).ConfigureAwait(false);
                var row = answer?.Rows.FirstOrDefault();
                if (row == null)
                {
                    return null;
                }

                var description = browse.Describe(row.Source);
                return string.IsNullOrWhiteSpace(description?.Name)
                    ? ContentIdFormat.Braced(row.Source.ItemId)
                    : description.Name;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure other than cancellation yields null, so a broken read leaves the
                // name empty instead of failing the caller; cancellation still propagates.
                return null;
            }
        }

        /// <summary>
        /// Resolves a lookup field to the options its dropdown offers.
        /// </summary>
        public async Task<LookupChoices> ResolveLookupSourceAsync(
            Ixrovik.Content.ContentItemDescriptor item,
            Guid fieldId,
            ContentPageRequest page = null)
        {
            if (item == null)
            {
                // With no item there is no store to report either, so the store slot is null.
                return new LookupChoices(new List<LookupSourceOption>(), null, false, null, null);
            }

            var storeId = item.StoreId;
            // The type is found by the item itself, then by TemplateId when it is non-empty, then
            // by TypeKey when it is non-empty, and the first non-null result wins.
            var contentType = ContractTypes.TypeOf(item)
                ?? (item.TemplateId != Guid.Empty ? ContractTypes.TypeById(item.StoreId, item.TemplateId) : null)
                ?? (string.IsNullOrEmpty(item.TypeKey) ? null : ContractTypes.TypeByKey(item.StoreId, item.TypeKey));
            var field = contentType?.Field(fieldId);
            if (field == null)
            {
                // An unknown type or field still reports the item's store, alongside an empty
                // option list.
                return new LookupChoices(new List<LookupSourceOption>(), storeId, false, null, null);
            }

            if (field.AllowedValues != null)
            {
                // Fixed allowed values skip the lookup source entirely: empty strings are dropped,
                // the page filter applies when a page is given, and each value fills id, name,
                // value and label alike. The third flag is true unless validation marks the field
                // required, so a field with no Validation gets true.
                return new LookupChoices(
                    field.AllowedValues
                        .Where(value => value.Length > 0)
                        .Where(value => page?.Matches(value) ?? true)
                        .Select(value => new LookupSourceOption { Id = value, Name = value, Value = value, Label = value })
                        .ToList(),
                    storeId,
                    field.Validation?.Required != true,
                    null,
                    null);
            }

            // A null source becomes empty, so the parameter extraction below always gets a string.
            var source = field.LookupSource ?? string.Empty;
            var typeKey = field.TypeKey;
            // Mirrors the legacy Lookup control: a qualified SOURCE value names a search provider — DataSource:
            // or StartSearchLocation: — and that provider supplies the dropdown; otherwise the whole source is the
            // expression. A wired resolver runs the provider chain; without one the classic source syntax resolves.
            var providerExpression = EditorFieldSourceParameters.Extract("DataSource", source).Trim();
            if (string.IsNullOrEmpty(providerExpression))
            {
                // DataSource takes precedence; StartSearchLocation is consulted only when
                // DataSource is absent or blank.
                providerExpression = EditorFieldSourceParameters.Extract("StartSearchLocation", source).Trim();
            }
            if (string.IsNullOrEmpty(providerExpression))
            {
                providerExpression = source;
            }
            // The full source is passed alongside the chosen expression, so the resolver can still
            // read other parameters from it.
            var resolution = _lookupSourceResolver != null
                ? await _lookupSourceResolver.ResolveWithProvidersAsync(item, providerExpression, typeKey, source, page)
                : await LookupSourceResolver.ResolveAsync(
                    _extensions, item, providerExpression, typeKey, source, page);
            var options = resolution.Options;
            var resolved = resolution.Items;
            // #1870: on a scoped page the options are named against the scope's owner, or the item itself.
            if (page?.Scope != null)
            {
                await NameOwnersAsync(options, page.Scope.Owner?.ItemId ?? item.Id)
                    .ConfigureAwait(false);
            }
            // An explicit DatabaseName in the source overrides whatever the resolution found.
            var datasource = EditorFieldSourceParameters.Extract("DatabaseName", source).Trim();
            if (string.IsNullOrEmpty(datasource))
            {
                // No store in the source: the resolved items decide where the control writes; the item's store
                // stays the last resort for an empty resolution.
                datasource = resolved.Count > 0 ? resolved[0].Reference.StoreId : item.StoreId;
            }
            // Continuation and total are passed through from the resolution so the dropdown can
            // page; the third flag is always false on this path.
            return new LookupChoices(options, datasource, false, resolution.Continuation, resolution.Total);
        }

        /// <summary>
        /// A dispatch that was not handled becomes PositionedCloneRedoUnavailable; progress reaches
        /// 100 only on success, and null is returned on success.
        /// </summary>
        private async Task<string> RedoPositionedCloneAsync(CloneItemsOperation operation, LongRunningOperationContext context)
        {
            var dispatch = await ContractDispatcher.TryRedoPositionedCloneAsync(operation, _extensions);
            var error = dispatch.Handled ? dispatch.Error : PositionedCloneRedoUnavailable;
            if (error == null)
            {
                context?.ReportProgress(100, $"Cloned {operation.CreatedItemIds?.Count ?? 0} item(s)", null, null);
            }

            return error;
        }

        private async Task<string> RedoPositionedCopyAsync(CopyItemsOperation operation, LongRunningOperationContext context)
        {
            // Unlike the clone redo, this dispatch is made without the extensions.
            var dispatch = await ContractDispatcher.TryRedoPositionedCopyAsync(operation);
            var error = dispatch.Handled ? dispatch.Error : Members14RedoUnavailable;
            if (error == null)
            {
                context?.ReportProgress(100, $"Copied {operation.CreatedItemIds?.Count ?? 0} item(s)", null, null);
            }

            return error;
        }

        private async Task<(bool, string)> TryRedoThroughContractAsync(EditOperation operation)
        {
            // Store-backed operations are always claimed by this branch, even when they cannot be
            // replayed.
            if (ContractEditDispatcher.RedoesThroughStore(operation))
            {
                var dispatcher = ContractDispatcher;
                if (dispatcher == null)
                {
                    // Without a dispatcher the row is claimed but reported as not replayed.
                    return (true, LegacyRowNotReplayedReason);
                }

                var addVersion = operation as AddVersionOperation;
                // A missing ItemId is filled from the item before dispatch, so both the redo and
                // the version lookup below use the real id.
                if (addVersion != null && addVersion.ItemId == Guid.Empty && addVersion.Item != null
                    && addVersion.Item.TryGetId(out var itemId))
                {
                    addVersion.ItemId = itemId;
                }

                var result = await dispatcher.TryRedoAsync(operation);
                if (!result.Handled)
                {
                    return (true, LegacyRowNotReplayedReason);
                }

                if (result.Error != null)
                {
                    // A failed redo records legacy replay state for the operation.
                    RecordLegacyReplayState(operation);
                }
                else if (addVersion != null)
                {
                    // After a successful AddVersion, the new version is read back from the Item's
                    // database, or the MainItem's when the Item's is null. GetValueOrDefault gives
                    // 0 when no version is found.
                    addVersion.NewVersion = dispatcher.LatestPersistedVersionOf(
                        addVersion.Item?.Database ?? addVersion.MainItem?.Database,
                        addVersion.ItemId,
                        addVersion.AddedLanguage()).GetValueOrDefault();
                }

                return (true, result.Error);
            }

            // Other operations go through the contract path only when they are unrecorded legacy
            // rows; otherwise the caller handles them.
            if (!ReplaysUnrecordedLegacy(operation))
            {
                return (false, null);
            }

            var replay = await ContractDispatcher.TryRedoAsync(operation);
            return replay.Handled ? (true, replay.Error) : (true, LegacyRowNotReplayedReason);
        }

        private async Task<(bool, string)> TryDeleteThroughContractAsync(DeleteItemsOperation delete, LongRunningOperationContext context)
        {
            var dispatcher = ContractDispatcher;
            // Declining here hands the delete back to the caller, which covers conditional
            // expectations as well as missing prerequisites.
            if (dispatcher == null || delete == null || delete.MainItem == null || HasConditionalExpectation(delete))
            {
                return (false, null);
            }

            var verb = delete.HardDelete ? "Hard delete" : "Delete";
            var items = delete.Items ?? new List<ItemDescriptor>();
            if (items.Count == 0)
            {
                // An empty item list is claimed with an error rather than declined.
                return (true, "No items to delete");
            }

            // CanUndo is read before the dispatch, which is given the operation itself.
            var undoRequested = delete.CanUndo;
            context?.ReportProgress(
                0,
                $"{(delete.HardDelete ? "Preparing to permanently delete" : "Preparing to delete")} {items.Count} item(s)...",
                0,
                items.Count);

            // Descriptors that resolve to no content item are dropped silently, so counts below
            // can be smaller than items.Count.
            var contentItems = items.Select(GetContentItem).Where(item => item != null).ToList();
            var mainItem = GetContentItem(delete.MainItem);
            // The main item's path is taken before the delete runs.
            var mainItemPath = mainItem == null ? null : DisplayPathOf(mainItem);

            // The outcome carries a blocking error, partial error text, and the ids actually
            // deleted, in that order.
            var outcome = await DeleteThroughContractAsync(dispatcher, contentItems, delete.HardDelete, delete, context);
            if (outcome.Item1 != null)
            {
                // A blocking error returns before any title or description is written.
                return (true, outcome.Item1);
            }

            if (mainItem != null)
            {
                delete.MainItem = ItemDescriptors.From(mainItem);
                delete.MainItemPath = mainItemPath;
            }

            var deleted = contentItems
                .Where(item => outcome.Item3 != null && outcome.Item3.Contains(item.Id))
                .ToList();
            // With partial errors, only confirmed deletions are shown; for example, 3 resolved
            // items, an error and 2 deleted ids give "Delete 2 items".
            var shown = outcome.Item2 == null || deleted.Count == 0 ? contentItems : deleted;
            var count = shown.Count;
            if (count == 1)
            {
                var only = shown.FirstOrDefault();
                // A single item gives, for example, "Hard delete Foo", with its display path as
                // the description.
                delete.Title = only != null ? verb + " " + only.Name : verb + " 1 item";
                delete.Description = only != null ? ContractDisplayPath(only) ?? string.Empty : null;
            }
            else
            {
                delete.Title = $"{verb} {count} items";
                // Larger sets list their names through SummarizeList with a limit of 5.
                delete.Description = SummarizeList(shown.Select(item => item.Name), 5);
            }

            if (outcome.Item2 != null)
            {
                // The suffix is fixed text, and the error text is appended to any existing
                // description on a new line.
                delete.Title += " (1 error(s))";
                delete.Description = string.IsNullOrEmpty(delete.Description)
                    ? "Errors: " + outcome.Item2
                    : delete.Description + "\nErrors: " + outcome.Item2;
            }

            // A multi-receipt history row without a requested undo is marked as having no history.
            if (!undoRequested && ContractHistory.IsMultiReceiptRow(delete))
            {
                delete.HistoryUnavailableReason = DeleteUndoNotRequestedReason;
            }

            // The verb plus "d" gives "Deleted" or "Hard deleted"; the shown count is reported
            // against the original item count.
            context?.ReportProgress(100, $"{verb}d {count} item(s)", count, items.Count);
            return (true, null);
        }
    }
}
