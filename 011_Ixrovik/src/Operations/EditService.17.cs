/*
 * Applies one recorded layout edit to a page: forward, as an undo, or as a redo, through a
 * revision-checked editable component layout provider. It first proves that the operation still
 * targets the exact captured page item, store, locale, version and layout layer. It then works out
 * the revision the write must match: the captured expectation going forward, or the acknowledged
 * receipt revision for history actions. Undo restores by removing created components, by a
 * datasource-aware reversal or by a full layout preimage, while forward and redo dispatch on the
 * concrete operation type. Each branch records the provider's acknowledgement on the operation,
 * and forward writes finish by stating the fenced write against the originally captured revision.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.ComponentProviders;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Extensions.Layout;
using Ixrovik.Operations;
using Ixrovik.Providers;
using Ixrovik.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#pragma warning disable CS0618

namespace Ixrovik.Operations
{
    public partial class EditService
    {
        /// <summary>
        /// Returns null when the edit was applied. A non-null string can come only from the
        /// paired-row replay, the paste closure message or NothingLeftToRemove. Every undo path
        /// returns or throws inside its own branch, so forward dispatch runs only for forward edits
        /// and redo. The fence is mutated: Expected is set here and the composition helpers may set
        /// Revision.
        /// </summary>
        internal async Task<string> ApplyEditOperationAsync(EditOperation operation, ContentSubject subject, bool undo, bool redo, CompositionFence fence)
        {
            // An operation holding evidence of a half-finished compound datasource mutation is
            // refused in every direction, using its own recorded reason when it has one.
            if (operation.ComponentDatasourcePartialEvidence != null)
                throw new ContentWriteUnavailableException(operation.HistoryUnavailableReason ?? "Compound mutation requires operator inspection before further history actions.");
            var coordinate = operation.ExpectedCoordinate;
            ItemDescriptor pageItem = operation.MainItem;
            // All checks must hold: the main item id parses as a Guid equal to the coordinate's
            // item id, and database, language and version match exactly. The comparison is
            // ordinal, so "en" and "EN" count as different locales.
            if (coordinate == null || pageItem == null || !Guid.TryParse(pageItem.Id, out var itemId) || coordinate.Item.ItemId != itemId || !string.Equals(pageItem.Database, coordinate.Item.StoreId, StringComparison.Ordinal) || !string.Equals(pageItem.Language, coordinate.Locale, StringComparison.Ordinal) || pageItem.Version != coordinate.Version)
                throw new ContentWriteUnavailableException("Layout editing requires the exact captured page owner, locale and version.");
            // Only the exact lowercase strings select a layer: "shared" gives Shared and "final"
            // gives Final, while "Final", null or any other text throws.
            var kind = operation.ExpectedLayoutKind == "shared" ? LayoutKind.Shared : operation.ExpectedLayoutKind == "final" ? LayoutKind.Final : throw new ContentWriteUnavailableException("Layout editing requires an explicit captured shared or final layer.");
            // A null store catalog is treated the same as an unknown store id.
            var registration = _contentStores?.Find(coordinate.Item.StoreId);
            if (registration == null) throw new ContentWriteUnavailableException("The owning layout store is unavailable.");
            if (!registration.Store.CanWrite) throw new ContentReadOnlyException("The owning layout store is read-only.");
            string expected = operation.ExpectedRevision;
            // Kept unchanged because expected may be replaced by a receipt-derived revision below.
            // The fenced-write statements later compare against this originally captured value.
            string capturedExpected = expected;
            // Undoing a provider-made copy removes the created components instead of restoring a
            // preimage. It is therefore the one undo that may proceed without a captured layout
            // payload.
            bool providerCopyUndo = undo && ProviderCopyOf(operation) != null;
            if ((undo || redo) && !providerCopyUndo && string.IsNullOrWhiteSpace(operation.PreviousConditionalLayoutPayload))
                throw new ContentWriteUnavailableException("The exact original layout layer was not captured.");
            if (undo || redo)
            {
                // History actions must build on the last write the provider acknowledged. A
                // missing, deleted or revisionless receipt, or one for another coordinate, leaves
                // no revision to chain from.
                var receipt = operation.ContentWriteReceipt;
                if (receipt == null || receipt.Deleted || string.IsNullOrWhiteSpace(receipt.Revision) || !coordinate.Equals(receipt.Coordinate))
                    throw new ContentWriteUnavailableException("No acknowledged layout revision is available for this history direction.");
                // For undo, a present ContractDispatcher translates the receipt revision into the
                // expectation it wants. Otherwise, and for every redo, the receipt revision is
                // used as it is.
                expected = undo && ContractDispatcher != null
                    ? ContractDispatcher.UndoExpectationFor(coordinate, receipt.Revision)
                    : receipt.Revision;
            }
            // Set before any write, so the composition-rule helpers that receive this fence see
            // which revision the attempt expects.
            fence.Expected = expected;
            // Every provider call in this method, including this page provider lookup, is wrapped
            // in UnderCapturedSubject with the captured subject.
            var components = UnderCapturedSubject(subject, () => _componentsProviderFactory.GetProviderForPage(ContentItemReferences.ToLoadedContentItemReference(GetContentItem(pageItem, subject))));
            // Only providers that also implement IEditableComponentLayoutProvider can take
            // revision-checked writes; other component providers are refused here.
            var provider = components as IEditableComponentLayoutProvider ?? throw new ContentWriteUnavailableException("This component provider has no paired layout editing capability.");
            // History on a row paired under a rule is replayed as a unit by ReplayPairedRowAsync,
            // and its result is returned directly, skipping every branch below.
            if ((undo || redo) && PairedRowUnderRule(operation) is { } partner)
            {
                return await ReplayPairedRowAsync(operation, partner, provider, components, coordinate, kind, expected, subject, undo);
            }

            if (undo)
            {
                // Undoing an add that also created a datasource goes through its own compound
                // reversal and stops there.
                if (operation is AddComponentOperation compoundAdd && compoundAdd.HasDatasourceCreationIntent)
                {
                    await UndoComponentDatasourceAddAsync(compoundAdd, provider, subject);
                    return null;
                }
                var copy = ProviderCopyOf(operation);
                if (copy != null)
                {
                    // Created holds the ids the provider acknowledged. Without at least one there
                    // is nothing to remove; otherwise the first id becomes the focus.
                    var created = copy.Created;
                    if (created == null || created.Count == 0)
                        throw new ContentWriteUnavailableException($"The {copy.Made} component was never acknowledged, so there is nothing to remove.");
                    // The removal is checked against the receipt-derived expectation, and its
                    // receipt replaces the old one so a later redo chains from it.
                    var removed = await UnderCapturedSubject(subject, () => provider.RemoveComponentsAsync(coordinate, kind, expected, created));
                    operation.ContentWriteReceipt = removed.Receipt;
                    // The new receipt is already stored when this throws, so the operation
                    // reflects the removal even though no preimage was acknowledged.
                    if (string.IsNullOrWhiteSpace(removed.PreviousLayoutPayload))
                        throw new ContentWriteUnavailableException("The provider did not acknowledge an exact layout preimage for this reversal.");
                    // This preimage is the one the copy redo branch below insists on before it
                    // runs.
                    operation.PreviousConditionalLayoutPayload = removed.PreviousLayoutPayload;
                    operation.Focus = created[0];
                    return null;
                }
                if (string.IsNullOrWhiteSpace(operation.PreviousConditionalLayoutPayload))
                    throw new ContentWriteUnavailableException("The exact original layout layer was not captured.");
                // A removal that also deleted datasources is undone through
                // RestoreDatasourceRemoveAsync, which receives the recorded delete history.
                if (operation is RemoveComponentsOperation removePair && removePair.DatasourceDeleteHistory?.Count > 0)
                {
                    await RestoreDatasourceRemoveAsync(removePair, provider, coordinate, kind, expected, subject);
                    return null;
                }
                // A plain undo writes the whole captured layer back under the expected revision.
                // Only the receipt is updated, and Focus is left as it was.
                var result = await UnderCapturedSubject(subject, () => provider.RestoreLayoutAsync(coordinate, kind, expected, operation.PreviousConditionalLayoutPayload));
                operation.ContentWriteReceipt = result.Receipt;
                return null;
            }

            // Assigned by every branch that reaches the shared tail below; branches that return
            // early never read it.
            string componentId;
            if (operation is UpdateRenderingParametersOperation parameters)
            {
                componentId = parameters.ComponentId;
                // Keys must be unique ignoring case: {"Color", "color"} fails at the second Add.
                // Blank keys are skipped, so several blank keys pass.
                var seenParameterKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in (parameters.Parameters ?? new Dictionary<string, string>()).Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key) && !seenParameterKeys.Add(key))
                        throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Rendering parameter keys must be unique ignoring case.");
                }
                // Falls back to a catalog built from the store list when no extension set is
                // present. The codec is resolved before the write, so a missing codec refuses the
                // edit without changing anything.
                var layoutExtension = _extensions ?? new CatalogContentExtensions(_contentStores);
                var layoutCodec = layoutExtension.Of<ILayoutPayloadExtension>(coordinate.Item.StoreId);
                if (layoutCodec == null) throw new ContentWriteUnavailableException("The owning layout payload codec is unavailable.");
                var result = await UnderCapturedSubject(subject, () => provider.UpdateRenderingParametersAsync(coordinate, kind, expected, componentId, parameters.Parameters ?? new Dictionary<string, string>()));
                // Each write branch records the provider acknowledgement through
                // CaptureLayoutAcknowledgement before it notes any history.
                CaptureLayoutAcknowledgement(operation, result, redo);
                // Previous values are recorded only on the first application; a redo keeps the
                // ones from the original run.
                if (!undo && !redo)
                {
                    // Case-insensitive, so the before-state lookup matches keys that were stored
                    // in a different case.
                    var original = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in layoutCodec.ReadParameters(result.Before.RenderingDefinition?.Parameters)) original[pair.Key] = pair.Value;
                    // Only keys the edit touched are recorded, and a key absent before maps to
                    // null. Example: setting {a:"1", b:"2"} over stored {a:"x", c:"y"} records
                    // {a:"x", b:null}, and c is left out.
                    parameters.PreviousParameters = (parameters.Parameters ?? new Dictionary<string, string>())
                        .Keys.Where(key => !string.IsNullOrWhiteSpace(key))
                        .ToDictionary(key => key, key => original.TryGetValue(key, out var value) ? value : null, StringComparer.OrdinalIgnoreCase);
                }
                operation.Title = "Update rendering parameters";
            }
            else if (operation is UpdateRenderingRulesOperation rules)
            {
                componentId = rules.ComponentId;
                var result = await UnderCapturedSubject(subject, () => provider.UpdateRenderingRulesAsync(coordinate, kind, expected, componentId, rules.RulesJson));
                CaptureLayoutAcknowledgement(operation, result, redo);
                // Taken from the before-state as XML, or an empty string when the component had
                // none, even though the edit itself carries JSON.
                if (!undo && !redo) rules.PreviousRulesXml = result.Before.RenderingDefinition?.RulesXml ?? string.Empty;
                operation.Title = "Update personalization";
            }
            else if (operation is MoveComponentsOperation move)
            {
                // Single throws unless exactly one id is listed, so multi-component moves fail
                // here.
                componentId = move.ComponentIds.Single();
                ComponentLayoutWriteResult result;
                // With a composition base, the move is judged against the current layout through
                // UnderCompositionRuleAsync. A redo always replays the plain write at the recorded
                // index.
                if (move.CompositionBase is { } moveBase && !redo)
                {
                    RequireWellFormed(moveBase, [componentId], componentId);
                    // judged is filled inside the judging lambda so that the history note below
                    // uses the same read the decision was made on.
                    var moved = componentId; CompositionRead judged = null;
                    result = await UnderCompositionRuleAsync(provider, components, coordinate, kind, subject,
                        read => ConcurrentCompositionEdit.JudgeMove(judged = read, moved, move.PlaceholderKey, moveBase),
                        (rev, pos) => provider.MoveComponentAsync(coordinate, kind, rev, moved, move.PlaceholderKey, pos),
                        true, fence);
                    // The note keys on the resolved slot and falls back to the requested
                    // placeholder key when the read cannot map it.
                    operation.CompositionHistory = ConcurrentCompositionEdit.NoteMove(judged, moved, judged.SlotKey(move.PlaceholderKey) ?? move.PlaceholderKey, moveBase.After);
                }
                else
                {
                    // The captured index and expected revision are passed as they are; any
                    // revision mismatch is left to the provider to report.
                    result = await UnderCapturedSubject(subject, () => provider.MoveComponentAsync(coordinate, kind, expected, componentId, move.PlaceholderKey, move.PlaceholderIndex));
                }
                CaptureLayoutAcknowledgement(operation, result, redo);
                if (!undo && !redo)
                {
                    // Recorded only on the first application: the placeholder and index the
                    // component occupied before the move.
                    move.PreviousConditionalPlaceholder = result.Before.Placeholder;
                    move.PreviousConditionalPlaceholderIndex = result.PreviousPlaceholderIndex;
                }
                operation.Title = "Move component";
            }
            else if (operation is AddComponentOperation add)
            {
                // The add's own layer flag must agree with the captured layer, so a shared add
                // against the final layer throws.
                if (add.AddToSharedLayout != (kind == LayoutKind.Shared))
                    throw new ContentWriteUnavailableException("The requested component layer does not match the captured layout layer.");
                if (add.HasDatasourceCreationIntent)
                {
                    // Adds that create a datasource cannot be redone.
                    if (redo) throw new ContentWriteUnavailableException(DatasourceAddRedoUnavailableReason);
                    if (add.CompositionBase is { } memberBase)
                    {
                        RequireWellFormed(memberBase, null, null);
                        // The lambda returns true only to satisfy the generic result type. The add
                        // itself happens in ExecuteComponentDatasourceAddAsync with the revision
                        // the rule supplies.
                        await UnderCompositionRuleAsync<bool>(provider, components, coordinate, kind, subject,
                            read => ConcurrentCompositionEdit.JudgeAdd(read, add.PlaceholderKey, memberBase),
                            async (rev, pos) =>
                            {
                                await ExecuteComponentDatasourceAddAsync(add, provider, coordinate, kind, rev, subject);
                                return true;
                            },
                            false, fence);
                        // The composed path states the fenced write here because it returns before
                        // the shared tail; the uncomposed path does not.
                        ContractEditDispatcher.StateFencedWrite(operation, fence.Revision, capturedExpected);
                    }
                    else
                        await ExecuteComponentDatasourceAddAsync(add, provider, coordinate, kind, expected, subject);
                    return null;
                }
                ComponentData comp;
                ComponentLayoutWriteResult result;
                if (add.CompositionBase is { } addBase && !redo)
                {
                    RequireWellFormed(addBase, null, null);
                    CompositionRead judged = null;
                    result = await UnderCompositionRuleAsync(provider, components, coordinate, kind, subject,
                        read => ConcurrentCompositionEdit.JudgeAdd(judged = read, add.PlaceholderKey, addBase),
                        (rev, pos) => provider.AddComponentAsync(coordinate, kind, rev, add.ComponentTypeId, add.ComponentId, add.PlaceholderKey, pos, add.ComponentName),
                        true, fence);
                    // History is noted only when the provider returned the new component. Its
                    // content revision is included when the result lists one for that id.
                    var createdId = result.After?.Id;
                    if (createdId != null)
                        operation.CompositionHistory = ConcurrentCompositionEdit.NoteAdd(createdId, judged.SlotKey(add.PlaceholderKey) ?? add.PlaceholderKey, addBase.After, result.ContentRevisions.TryGetValue(createdId, out var childRevision) ? childRevision : null, ComponentPresentationData.SettingsRevisionOf(result.After.RenderingDefinition));
                }
                else
                {
                    result = await UnderCapturedSubject(subject, () => provider.AddComponentAsync(coordinate, kind, expected, add.ComponentTypeId, add.ComponentId, add.PlaceholderKey, add.PlaceholderIndex, add.ComponentName));
                }
                CaptureLayoutAcknowledgement(operation, result, redo);
                // Checked after the acknowledgement is captured, so a write that returned no
                // component still leaves its receipt on the operation.
                comp = result.After ?? throw new ContentWriteUnavailableException("The provider acknowledged the layout write without returning the created component.");
                // Replaces the requested id and name with what the provider actually created, and
                // keeps the requested name when none came back.
                add.ComponentId = comp.Id;
                add.ComponentName = comp.Name ?? add.ComponentName;
                componentId = comp.Id;
                operation.Title = $"Create {comp.Name ?? "component"}";
            }
            else if (ProviderCopyOf(operation) is { } copyOp)
            {
                // Revision-checked duplication takes exactly one source, while paste needs at
                // least one.
                if (operation is DuplicateComponentsOperation dupOne && (dupOne.SourceComponentIds == null || dupOne.SourceComponentIds.Count != 1))
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Revision-checked duplication takes exactly one source component.");
                if (operation is PasteComponentsOperation pasteMany && (pasteMany.SourceComponentIds == null || pasteMany.SourceComponentIds.Count == 0))
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "Nothing to paste.");

                if (redo)
                {
                    if (string.IsNullOrWhiteSpace(operation.PreviousConditionalLayoutPayload))
                        throw new ContentWriteUnavailableException($"The exact removal preimage of this {copyOp.Noun} was not captured.");
                    // Redo passes the recorded Created ids to RemoveComponentsAsync under the
                    // receipt expectation. It stores the new receipt and clears the undone markers
                    // itself, because it returns before the shared tail.
                    var redone = await UnderCapturedSubject(subject, () => provider.RemoveComponentsAsync(coordinate, kind, expected, copyOp.Created));
                    operation.ContentWriteReceipt = redone.Receipt;
                    operation.Focus = copyOp.Created?.FirstOrDefault();
                    operation.Undone = false;
                    operation.UndoDate = null;
                    return null;
                }

                // Paste is refused up front on any store that registers a component-duplication
                // extension.
                if (operation is PasteComponentsOperation && (_extensions ?? new CatalogContentExtensions(_contentStores)).Of<IComponentDuplicationExtension>(coordinate.Item.StoreId) != null)
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, PasteOnContentCopyingStoreReason);
                // The layer is re-read to confirm that it is writable and still at the captured
                // coordinate before any copy is made.
                var layer = await UnderCapturedSubject(subject, () => provider.GetEditableComponentLayoutAsync(kind));
                if (layer?.Snapshot == null) throw new ContentWriteUnavailableException("The paired layout for this page is unavailable.");
                if (!layer.Snapshot.CanWrite) throw new ContentReadOnlyException(layer.Snapshot.ReadOnlyReason);
                if (!coordinate.Equals(layer.Snapshot.Coordinate)) throw new ContentWriteUnavailableException("The paired layout resolved to a different coordinate.");
                var insertBase = (operation as ComponentInsertOperation)?.CompositionBase;
                // Without a composition base, the layer must sit at exactly the expected revision,
                // and any drift is a conflict.
                if (insertBase == null)
                {
                    if (!string.Equals(layer.Snapshot.Revision, expected, StringComparison.Ordinal))
                        throw new ContentRevisionConflictException();
                }
                else
                {
                    // With a base, the current read is judged instead, and fence.Revision records
                    // the revision the judgment was made against.
                    var read = UnderCapturedSubject(subject, () => PairedRead(layer, components));
                    fence.Revision = layer.Snapshot.Revision;
                    if (operation is DuplicateComponentsOperation dup)
                    {
                        RequireWellFormed(insertBase, dup.SourceComponentIds);
                        // Only the first source id is judged, in line with the single-source rule
                        // above.
                        var refusal = ConcurrentCompositionEdit.JudgeDuplicate(read, dup.SourceComponentIds[0], insertBase);
                        if (refusal != null) throw new ContentRevisionConflictException(explanation: refusal);
                    }
                    else
                    {
                        var paste = (PasteComponentsOperation)operation;
                        RequireWellFormed(insertBase, null);
                        var verdict = ConcurrentCompositionEdit.JudgeAdd(read, paste.PlaceholderKey, insertBase, "nothing was pasted");
                        if (verdict.Refused) throw new ContentRevisionConflictException(explanation: verdict.Refusal);
                        // The judged position replaces the captured paste index, so the paste
                        // lands where the rule places it in the current layout.
                        paste.PlaceholderIndex = verdict.Position;
                    }
                }
                if (operation is DuplicateComponentsOperation duplicate)
                {
                    var sourceId = duplicate.SourceComponentIds[0];
                    // Duplication goes through the plain component provider, not the
                    // revision-checked one. The existence check gives a clear refusal before that
                    // call.
                    if (components.GetComponent(sourceId) == null) throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "The component to duplicate does not exist on this page.");
                    var data = await UnderCapturedSubject(subject, () => components.DuplicateComponent(sourceId, new Dictionary<string, string>())) ?? throw new ContentWriteUnavailableException("The provider did not acknowledge the duplicated component.");
                    // ComponentIds is reset so that it holds only the new copy's id.
                    duplicate.ComponentIds = new List<string> { data.Id };
                    operation.Description = BuildComponentPath(data, components);
                    operation.Title = $"Duplicate {data.Name ?? "component"}";
                    operation.Focus = data.Id;
                }
                else
                {
                    var paste = (PasteComponentsOperation)operation;
                    var pageOwner = GetContentItem(pageItem, subject) ?? throw new ContentReadOnlyException("The page layout owner is unavailable or unreadable.");
                    // A non-null message from the paste ends the method with that message, and no
                    // receipt is written for it.
                    if (await UnderCapturedSubject(subject, () => ExecutePasteComponentsOperation(paste, pageOwner, components)) is { } closureMessage)
                        return closureMessage;
                }
                // These copy writes return no receipt, so the receipt is built from a fresh read
                // of the layer. If that read has no revision, the expected revision is recorded
                // instead.
                var written = await UnderCapturedSubject(subject, () => provider.GetEditableComponentLayoutAsync(kind));
                operation.ContentWriteReceipt = new ContentConditionalWriteReceipt(coordinate, string.IsNullOrWhiteSpace(written?.Snapshot?.Revision) ? expected : written.Snapshot.Revision);
                ContractEditDispatcher.StateFencedWrite(operation, fence.Revision, capturedExpected);
                return null;
            }
            else
            {
                var remove = (RemoveComponentsOperation)operation;
                // Deleting global shared datasources is refused here, and so is an empty id list
                // just below.
                if (remove.DeleteSharedDatasources)
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, "Global shared datasource deletion is not supported by revision-checked component removal.");
                if (remove.ComponentIds == null || remove.ComponentIds.Count == 0)
                    throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest, "At least one component id is required.");
                if (remove.DatasourceDeletes?.Count > 0)
                {
                    if (provider is not IComponentDatasourceLeafDeleteProvider compound)
                        throw new ContentWriteUnavailableException("This component provider has no receipt-backed layout and datasource leaf route.");
                    // Redo rebuilds its expectations from the recorded history. A first run uses
                    // the requested deletes and clears any old history, so only this run's
                    // acknowledgements are kept.
                    var expectations = redo ? DatasourceRedoExpectations(remove) : remove.DatasourceDeletes.ToArray();
                    if (!redo) remove.DatasourceDeleteHistory = null;
                    ComponentLayoutLeafDeleteResult result;
                    try
                    {
                        if (remove.CompositionBase is { } leafBase && !redo)
                        {
                            RequireWellFormed(leafBase, remove.ComponentIds.ToList());
                            IReadOnlyList<string> remaining = null;
                            result = await UnderCompositionRuleAsync(provider, components, coordinate, kind, subject,
                                read => JudgedRemoval(ConcurrentCompositionEdit.JudgeRemove(read, remove.ComponentIds, leafBase), out remaining),
                                (rev, pos) => compound.RemoveComponentsAndDeleteDatasourceLeavesAsync(coordinate, kind, rev, remove.ComponentIds.ToList(), expectations), true, fence);
                            // A null result means the judgment left nothing to remove, and
                            // NothingLeftToRemove finishes the operation against the fence
                            // revision.
                            if (result == null)
                                return NothingLeftToRemove(operation, coordinate, fence.Revision, capturedExpected);
                        }
                        else
                            result = await UnderCapturedSubject(subject, () => compound.RemoveComponentsAndDeleteDatasourceLeavesAsync(coordinate, kind, expected, remove.ComponentIds.ToList(), expectations));
                    }
                    catch (ContentLayoutLeafDeleteIncompleteException exception)
                    {
                        // A partial leaf delete is not rethrown: its evidence goes to
                        // LatchIncompleteDatasourceMutation and the call returns null. The entry
                        // check at the top refuses any operation that carries
                        // ComponentDatasourcePartialEvidence.
                        LatchIncompleteDatasourceMutation(operation, exception.Evidence);
                        return null;
                    }
                    var layoutResult = result.Layout;
                    CaptureLayoutAcknowledgement(operation, layoutResult, redo);
                    // Datasource acknowledgements are recorded against the same expectations that
                    // were sent to the provider.
                    CaptureDatasourceDeleteAcknowledgements(remove, expectations, result, redo);
                }
                else
                {
                    ComponentLayoutWriteResult result;
                    if (remove.CompositionBase is { } removeBase && !redo)
                    {
                        RequireWellFormed(removeBase, remove.ComponentIds.ToList());
                        IReadOnlyList<string> remaining = null;
                        CompositionRead judged = null;
                        // The content revisions held in the base for the requested ids are passed
                        // along with the removal.
                        result = await UnderCompositionRuleAsync(provider, components, coordinate, kind, subject,
                            read => JudgedRemoval(ConcurrentCompositionEdit.JudgeRemove(judged = read, remove.ComponentIds, removeBase), out remaining),
                            (rev, pos) => provider.RemoveComponentsAsync(coordinate, kind, rev, remove.ComponentIds.ToList(), ContentRevisionsOf(removeBase, remove.ComponentIds)), true, fence);
                        if (result == null)
                            return NothingLeftToRemove(operation, coordinate, fence.Revision, capturedExpected);
                        // The history note covers the ids left after judging, with each id's
                        // content revision looked up in the base.
                        operation.CompositionHistory = ConcurrentCompositionEdit.NoteRemove(judged, remaining.ToList(), id => ConcurrentCompositionEdit.ContentRevisionOf(removeBase, id));
                    }
                    else
                        result = await UnderCapturedSubject(subject, () => provider.RemoveComponentsAsync(coordinate, kind, expected, remove.ComponentIds.ToList()));
                    CaptureLayoutAcknowledgement(operation, result, redo);
                }
                // Focus goes to the first requested id, even when the judgment removed fewer
                // components.
                componentId = remove.ComponentIds[0];
                // For example, three ids give "Delete 3 components".
                operation.Title = remove.ComponentIds.Count == 1 ? "Delete component" : $"Delete {remove.ComponentIds.Count} components";
            }

            // Forward writes state the fenced write against the originally captured revision;
            // history actions skip this step.
            if (!undo && !redo)
                ContractEditDispatcher.StateFencedWrite(operation, fence.Revision, capturedExpected);
            operation.Focus = componentId;
            // Redo clears the undone markers so the operation counts as applied again.
            if (redo)
            {
                operation.Undone = false;
                operation.UndoDate = null;
            }
            return null;
        }
    }
}
