using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Providers;
using Ixrovik.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixrovik.Operations
{
	public partial class EditService
	{
		/// <summary>
		/// True for a copy row that carries its exact source coordinate and is stamped as a contract row.
		/// </summary>
		internal static bool IsMembers15Row(EditOperation operation)
		{
			// A copy row qualifies only when it has an exact source coordinate. A row with only a
			// target parent coordinate does not qualify, even when it is contract-stamped.
			return operation is CopyItemsOperation copy
				&& copy.SourceCoordinate != null
				&& ContractHistory.IsContractRow(operation);
		}

		/// <summary>Restates a routed copy's headline on the store's own completion facts. The two display
		/// reads for title and path are presentation only; when they fail, the headline falls back to the
		/// requested name.</summary>
		private void StampRoutedQualifiedCopy(CopyItemsOperation operation, ContentSubject subject)
		{
			var createdCoordinate = operation.ContentWriteReceipt?.Coordinate;
			// Without the contract history, the created coordinate or the target parent, the row
			// keeps its existing headline.
			if (operation.ContractHistory == null || createdCoordinate == null || operation.TargetParentCoordinate == null)
			{
				return;
			}
			operation.CreatedCoordinate = createdCoordinate;
			operation.CreatedItemIds = new List<Guid> { createdCoordinate.Item.ItemId };
			// Both reads are attempted separately under the captured subject. A failure in either
			// leaves the remaining descriptors null.
			ContentItemDescriptor copied = null, target = null;
			try
			{
				copied = UnderCapturedSubject(subject, () => ReadExactCopyResult(
					createdCoordinate, operation.TargetParentCoordinate.Item.ItemId));
				target = UnderCapturedSubject(subject, () => ReadExactCoordinate(operation.TargetParentCoordinate));
			}
			catch (Exception)
			{
			}
			// If the target read failed, the target name is empty in the title.
			operation.Title = $"Copy '{copied?.Name ?? operation.Name}' to '{target?.Name}'";
			operation.Description = copied?.Path;
			operation.Focus = createdCoordinate.Item.ItemId.ToString();
			if (operation.ContractHistory.Warnings is { Length: > 0 } warnings)
			{
				operation.CompletionWarning = string.Join(" ", warnings);
			}
		}

		/// <summary>Copies the requested sources to the requested position under the target parent,
		/// through one multi-copy plan prepared before any copy is made.</summary>
		private async Task<string> CopyManyToPositionAsync(CopyItemsOperation operation, LongRunningOperationContext context)
		{
			var dispatcher = ContractDispatcher;
			var (set, preflightError) = await LoadPlacementSetAsync(
				operation, operation.TargetParentId, operation.SourceItemIds, operation.Name, false);
			// A null set carries the preflight error; nothing has been planned or written.
			if (set == null) return preflightError;
			// The entire requested copy set is planned before the first durable write.
			var plan = await dispatcher.PrepareMultiCopyAsync(set.SourceCoordinates, set.Names,
				set.ParentCoordinate, operation.CopyChildren, operation.TargetIndex.Value, _extensions);
			if (plan.Refusal != null) return plan.Refusal;
			// Progress is reported only after the plan is accepted, so a refusal reports nothing.
			context?.ReportProgress(10, $"Copying {set.Sources.Count} item(s)...", 0, set.Sources.Count);
			var result = await dispatcher.CopyManyAsync(plan, operation);
			if (result.Error != null) return result.Error;
			await StampCopyRowAsync(operation, set, result.Copies, result.Incomplete, context);
			return null;
		}

		/// <summary>Clones the requested sources to the requested position under the target parent.</summary>
		private async Task<string> CloneToPositionAsync(CloneItemsOperation operation, LongRunningOperationContext context)
		{
			var (set, preflightError) = await LoadPlacementSetAsync(
				operation, operation.TargetParentId, operation.SourceItemIds, operation.Name, true);
			if (set == null) return preflightError;
			context?.ReportProgress(10, $"Cloning {set.Sources.Count} item(s)...", 0, set.Sources.Count);
			var result = await ContractDispatcher.CloneToPositionAsync(
				operation, set.SourceCoordinates, set.Names, set.ParentCoordinate,
				operation.CloneChildren, operation.TargetIndex.Value, _extensions);
			if (result.Error != null) return result.Error;
			StampCloneRow(operation, set, context);
			return null;
		}

		/// <summary>
		/// Resolves a recorded store name or store id to the store id a contract-stamped row may carry, or null
		/// when no store catalog is available or it no longer serves that store.
		/// </summary>
		private string ContractStoreIdOf(string store)
		{
			// The registered content stores are used when present, otherwise the publish read
			// stores.
			var stores = _contentStores != null ? ContentReads : ContractPublishReads.Stores;
			if (string.IsNullOrWhiteSpace(store) || stores == null) return null;
			try
			{
				var registeredId = stores.StoreNamed(store)?.Id;
				if (!string.IsNullOrWhiteSpace(registeredId)) return registeredId;
				// A value that is not a registered store name is kept as an id only when the
				// catalog still resolves it.
				return stores.Resolve(store) != null ? store : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Wanted names made unique against what is already taken, in order: a free name stays
		/// as it is, a taken one becomes "Copy of X (n)" past the highest number already used. An
		/// unlistable parent -- null siblings -- yields no names; nothing is invented.</summary>
		private static List<string> UniqueNamesInOrder(IEnumerable<string> wanted,
			IReadOnlyList<ContentStub> siblings)
		{
			// Returns null, not an empty list, so callers can tell an unlistable parent from a
			// parent with no children.
			if (siblings == null) return null;
			var taken = siblings.Select(child => child.Name).ToList();
			var names = new List<string>();
			foreach (var original in wanted)
			{
				string name;
				// Comparison is ordinal and case-sensitive, so "x" is free when only "X" is taken.
				if (!taken.Any(existing => existing == original))
				{
					name = original;
				}
				else
				{
					var stem = "Copy of " + original;
					var pattern = new Regex("^" + Regex.Escape(stem) + " \\((\\d+)\\)$");
					var next = taken.Select(existing =>
					{
						var match = pattern.Match(existing ?? string.Empty);
						// Names that don't match the "Copy of X (n)" pattern, null names, and
						// numbers that overflow int all count as 0. So with only "X" taken, the
						// first copy becomes "Copy of X (1)".
						return match.Success && int.TryParse(match.Groups[1].Value, out var n) ? n : 0;
					}).DefaultIfEmpty(0).Max();
					name = $"{stem} ({next + 1})";
				}
				names.Add(name);
				// Each chosen name joins the taken list, so repeats in the wanted list still come
				// out distinct. With "X" taken, wanting "X", "X" gives "Copy of X (1)" and then
				// "Copy of X (2)".
				taken.Add(name);
			}
			return names;
		}

		/// <summary>Deletes the described items through the contract and returns the descriptors of the
		/// items that were deleted. A refused request or an incomplete deletion is raised as a
		/// <see cref="ContentWriteException"/>.</summary>
		private List<ItemDescriptor> DeleteItemsThroughContract(ContractEditDispatcher dispatcher,
			ItemDescriptor[] itemDescriptors, bool hardDelete)
		{
			// Descriptors whose item cannot be read are dropped before planning. They are neither
			// deleted nor returned, and no error is raised for them.
			var pairs = (itemDescriptors ?? Array.Empty<ItemDescriptor>()).Select(
				descriptor => (descriptor, item: GetContentItem(descriptor))).Where(pair => pair.item != null).ToList();
			var (error, incomplete, completedIds) = DeleteThroughContractAsync(
				dispatcher, pairs.Select(pair => pair.item).ToList(),
				hardDelete, operation: null).GetAwaiter().GetResult();
			// Request refusal and incomplete work are both the caller's failure signal.
			if (error != null) throw new ContentWriteException(error);
			if (incomplete != null) throw new ContentWriteException(incomplete);
			// Only descriptors whose item id was reported deleted are returned, in input order.
			return pairs.Where(pair => completedIds.Contains(pair.item.Id))
				.Select(pair => pair.descriptor).ToList();
		}

		/// <summary>
		/// Deletes the given items on their stores through the registered content-store contract: the whole
		/// set is planned first, then deleted with progress reported through <paramref name="context"/>.
		/// </summary>
		/// <returns>The request error (null when the deletion ran), the incompleteness text when it did not
		/// finish, and the ids of the deleted items.</returns>
		private async Task<(string Error, string Incomplete, IReadOnlyList<Guid> Deleted)> DeleteThroughContractAsync(
			ContractEditDispatcher dispatcher, IReadOnlyList<ContentItemDescriptor> items, bool hardDelete,
			EditOperation operation, LongRunningOperationContext context = null)
		{
			// An empty set never reaches the dispatcher and counts as a successful deletion of
			// nothing.
			if (items.Count == 0)
				return (null, null, Array.Empty<Guid>());
			// The whole requested deletion set is planned before the first durable write.
			var (plan, deletionError) = await dispatcher.PrepareDeletionsAsync(
				items.Select(item => new ContentEditCoordinate(new ContentItemAddress(item.StoreId, item.Id),
					item.LanguageName, item.Version)).ToList(),
				items.Select(item => item.Name ?? item.Id.ToString("B")).ToList(),
				hardDelete);
			if (plan == null)
				return ("Failed to delete any items. Errors: " + deletionError, null, Array.Empty<Guid>());
			int total = plan.Deleting.Count;
			var verb = hardDelete ? "Permanently deleting" : "Deleting";
			var result = await dispatcher.DeleteManyAsync(plan, operation,
				context == null ? null
					: (index, name) => context.ReportProgress(
						(int)((double)(index + 1) / total * 80) + 15, verb + " '" + name + "'...", index + 1, total),
				context?.CancellationToken ?? default);
			if (result.Error != null)
				return ("Failed to delete any items. Errors: " + result.Error, null, Array.Empty<Guid>());
			// Covered items count as deleted only when the deletion completed.
			return (null, result.Incomplete,
				result.Deleted.Concat(result.Incomplete != null ? Array.Empty<Guid>() : plan.Covered).ToList());
		}

		// ---------------------------------------------------------------------------------- move

		/// <summary>Moves the requested items, in order, to the target parent at the given index. Every
		/// item is planned and checked before the first placement.</summary>
		private async Task<(bool Handled, string Error)> TryRoutedMultiMoveAsync(
			MoveItemsOperation move, ContentSubject executionAccount)
		{
			var dispatcher = ContractDispatcher;
			if (dispatcher == null) return (true, NoContractRegistry("moved"));
			// Only a positioned move of two or more items with a page item is handled here.
			if (move?.ItemIds == null || move.ItemIds.Count < 2 || !move.TargetIndex.HasValue ||
				move.MainItem == null)
				return (false, null);
			// Refused before the parent is read, and nothing moves.
			if (move.TargetIndex.Value < 0)
				return (true, "A position cannot be negative; nothing was moved.");
			if (move.TargetParentId == Guid.Empty)
				return (true, "Target parent item not found");
			// No item named twice: moving one item once per occurrence would plan the same move over itself.
			if (move.ItemIds.Distinct().Count() != move.ItemIds.Count)
				return (true, "The same item is named twice; nothing was moved.");
			var parent = GetContentItem(new ItemDescriptor(
				move.TargetParentId, move.MainItem.Language ?? "en", 0)
				{ Database = move.MainItem.Database }, executionAccount);
			if (parent == null) return (true, "Target parent item not found");
			var items = new List<ContentItemDescriptor>();
			foreach (var id in move.ItemIds)
			{
				var item = GetContentItem(new ItemDescriptor(id, parent.LanguageName, 0)
					{ Database = parent.StoreId }, executionAccount);
				if (item == null) return (true,
					$"Failed to move any items. Errors: Item not found: {id}");
				if (item.Id == parent.Id)
					return (true, "An item cannot be placed under itself; nothing was moved.");
				items.Add(item);
			}
			// True marks an item coming from another parent. False marks an item already under the
			// target, which this plan only repositions.
			var arriving = items.Select(item => item.ParentId != parent.Id).ToList();
			// Whole-request preparation: every source coordinate and the target placement are planned
			// before the first item moves.
			var (plan, placementError) = await dispatcher.PlanPlacementAsync(
				new ContentEditCoordinate(new ContentItemAddress(parent.StoreId, parent.Id),
					parent.LanguageName, parent.Version),
				items.Select(item => new ContentEditCoordinate(
					new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version)).ToList(),
				arriving,
				move.TargetIndex.Value);
			if (plan == null) return (true, placementError);
			var errors = new List<string>();
			// Case-insensitive, so two arriving items named "A" and "a" are refused together, even
			// though neither may clash with an existing child.
			var arrivingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < items.Count; i++)
			{
				var item = items[i];
				// An item that stays under the same parent only needs edit rights. Delete and
				// create checks apply only to arriving items.
				if (!arriving[i])
				{
					if (ContractMayEdit(item) != true)
						errors.Add($"No write access to '{item.Name}'");
					continue;
				}
				// Descendant check comes first, so an item moved into its own subtree reports that
				// reason rather than a name or permission error.
				if (IsDescendant(parent, item))
				{
					errors.Add($"Cannot move item '{item.Name}' to one of its own descendants");
				}
				else
				{
					var existingName = await ContractHasChildNamedAsync(parent, item.Name);
					// Null means the parent's children could not be listed, which is reported as
					// unavailable rather than as a name clash.
					if (existingName != false || !arrivingNames.Add(item.Name ?? string.Empty))
					{
						errors.Add(existingName == null
							? ChildrenUnavailable
							: $"An item with the name '{item.Name}' already exists under the target parent");
					}
					else if (ContractMayDelete(item) != true || ContractMayCreateUnder(parent) != true)
					{
						errors.Add($"No permission to move '{item.Name}' to '{parent.Name}'");
					}
					else if (ContractMayEdit(item) != true)
					{
						errors.Add($"No write access to '{item.Name}'");
					}
				}
			}
			// All errors are gathered before the first placement, so any refusal leaves every item
			// where it was.
			if (errors.Count > 0)
				return (true, "Failed to move any items. Errors: " + string.Join("; ", errors));

			// Refresh the descriptor page through the exact request subject.
			var page = GetContentItem(move.MainItem, executionAccount);
			var placementResult = await dispatcher.PlaceManyAsync(plan, move);
			if (placementResult.Error != null) return (true, placementResult.Error);
			// Keep the prior descriptor when the page could not be read.
			if (page != null)
			{
				move.MainItem = ItemDescriptors.From(page);
				move.MainItemPath = DisplayPathOf(page);
			}

			// Parent ids come from the descriptors read before placement, which records where each
			// item was before the move.
			move.OriginalParentIds = items.ToDictionary(item => item.Id, item => item.ParentId);
			// When no item changes parent, the headline reads as a reorder.
			move.Title = arriving.All(flag => !flag)
				? $"Reorder {items.Count} items in '{parent.Name}'"
				: $"Move {items.Count} items to '{parent.Name}'";
			var lines = new List<string> { "To: " + parent.Path };
			var summary = SummarizeList(items.Select(item => item.Name), 5);
			if (!string.IsNullOrEmpty(summary)) lines.Add("Items: " + summary);
			if (placementResult.Incomplete != null)
			{
				// The incompleteness is one text, so it is counted as a single error.
				move.Title += $" (1 error(s))";
				lines.Add("Errors: " + placementResult.Incomplete);
			}
			move.Description = string.Join("\n", lines);
			return (true, null);
		}

		/// <summary>Places the given items under the parent at the given index through one multi-placement
		/// plan, returning the error or warning lines.</summary>
		private List<string> PlaceManyThroughContract(ContractEditDispatcher dispatcher, ContentItemDescriptor parent,
			int index, IReadOnlyList<ContentItemDescriptor> items)
		{
			// A precondition failure refuses the WHOLE request before any placement runs, so no item has
			// moved.
			var (plan, error) = dispatcher.PlanPlacementAsync(
				new ContentEditCoordinate(new ContentItemAddress(parent.StoreId, parent.Id),
					parent.LanguageName, parent.Version),
				items.Select(item => new ContentEditCoordinate(
					new ContentItemAddress(item.StoreId, item.Id), item.LanguageName, item.Version)).ToList(),
				items.Select(item => item.ParentId != parent.Id).ToList(),
				index).GetAwaiter().GetResult();
			if (plan == null) return new List<string> { error };
			var result = dispatcher.PlaceManyAsync(plan, null).GetAwaiter().GetResult();
			if (result.Error != null) return new List<string> { result.Error };
			return result.Incomplete == null ? new List<string>() : new List<string> { result.Incomplete };
		}

		/// <summary>
		/// Applies (or, when <paramref name="isRedo"/> is set, reapplies after an undo) one operation to the
		/// store through the registered content-store contract.
		/// </summary>
		/// <returns>Whether the operation was handled here, and its error; the error is null on success.</returns>
		protected virtual async Task<(bool Handled, string Error)> ExecuteOnStoreAsync(
			EditOperation operation, bool isRedo, ContentSubject executionAccount)
		{
			// The copy-media step runs on every application, redo included, and its answer comes first.
			var (mediaHandled, mediaRefusal) = await ApplyContractUploadAsync(operation, isRedo, executionAccount);
			if (mediaHandled)
				return (true, mediaRefusal);
			if (isRedo)
			{
				var (legacyHandled, legacyError) = await TryRedoThroughContractAsync(operation);
				if (legacyHandled)
					return (true, legacyError);
			}
			// Media, then legacy redo, then members13 are tried in this order. The first step that
			// claims the operation decides the answer.
			var (members13Handled, members13Error) = isRedo
				? await TryRedoMembers13Async(operation)
				: await TryRoutedMembers13Async(operation, executionAccount);
			if (members13Handled)
				return (true, members13Error);
			// Legacy rows of these kinds are not replayed.
			if (isRedo && (operation is RenameItemOperation || operation is ChangeTemplateOperation
				|| operation is DeleteItemsOperation || operation is RemoveVersionOperation
				|| operation is MoveItemsOperation))
			{
				return (true, LegacyRowNotReplayedReason);
			}
			// A new create that names no exact parent coordinate is refused before any store call unless
			// its legacy intent can be qualified.
			if (!isRedo && operation is CreateItemOperation refusedCreate
				&& refusedCreate.RequestedParentCoordinate == null
				&& !TryQualifyLegacyCreateIntent(refusedCreate, executionAccount, out var qualifiedRefusal))
			{
				return (true, qualifiedRefusal ?? UnqualifiedCreateRefusal(refusedCreate, executionAccount));
			}
			// Version adds go through the contract dispatcher; a redo only when it replays as a fresh add.
			var replaysRedoAsAddition = isRedo && RedoesAsAFreshVersionAdd(operation);
			if (operation is AddVersionOperation addVersion && (!isRedo || replaysRedoAsAddition))
			{
				var versionDispatcher = ContractDispatcher;
				if (versionDispatcher == null)
					return (true, NoContractRegistry("added"));
				var routedVersion = await UnderCapturedSubject(executionAccount, () =>
					versionDispatcher.TryAddVersionAsync(addVersion, false, false));
				if (routedVersion.Error == null)
					StampRoutedVersionAdd(addVersion, executionAccount);
				return (true, routedVersion.Error);
			}
			// Reached only for a redo that does not replay as a fresh add. Such a redo is refused
			// rather than falling through to the creation routes.
			if (isRedo && operation is AddVersionOperation)
				return (true, "Redo is unavailable: the store no longer serves this item for editing "
					+ "on the route that added the version.");
			var redoesUnderRequestedIdentity = isRedo
				&& (RedoesUnderRequestedIdentity(operation) || RedoesAReceiptRow(operation));
			// The branch preparation runs before the receipt-row preparation, and both run only
			// for redos under the requested identity.
			if (redoesUnderRequestedIdentity) PrepareBranchRedo(operation);
			if (redoesUnderRequestedIdentity) PrepareReceiptRowRedo(operation);
			var contractCopy = operation as CopyItemsOperation;
			var qualifiedCopy = contractCopy != null
				&& (contractCopy.SourceCoordinate != null || contractCopy.TargetParentCoordinate != null);
			// A new create or qualified copy always takes this route. A redo takes it only under
			// the requested identity.
			var routeCreation = (!isRedo || redoesUnderRequestedIdentity)
				&& (operation is CreateItemOperation || qualifiedCopy);
			if (routeCreation)
			{
				var contractCreation = ContractDispatcher;
				if (contractCreation == null)
					return (true, NoContractRegistry(operation is CreateItemOperation ? "created" : "copied"));
				// Captured under the execution account, so the creation's reads run as that account.
				var contractResult = await UnderCapturedSubject(executionAccount, () =>
					contractCreation.TryStructuralAsync(operation, false, false, false));
				// Stamping runs only on success. The receipt outcome is cleared after the identity
				// stamp, so the row no longer carries a prior receipt.
				if (contractResult.Handled && contractResult.Error == null
					&& operation is CreateItemOperation stampCreate)
				{
					StampRoutedRequestedIdentityCreation(stampCreate, executionAccount);
					ClearReceiptRowOutcome(stampCreate);
				}
				if (contractResult.Handled && contractResult.Error == null
					&& operation is CopyItemsOperation stampCopy && stampCopy.SourceCoordinate != null)
					StampRoutedQualifiedCopy(stampCopy, executionAccount);
				// An unhandled contract result is still reported as handled, with a refusal, so no
				// later step runs for these kinds.
				if (contractResult.Handled) return (true, contractResult.Error);
				return (true, operation is CreateItemOperation
					? "The create names no exact parent coordinate; nothing was created."
					: "A qualified copy names both an exact source and an exact target parent; nothing was copied.");
			}

			// Repeating a recorded graph creation would mint a second graph rather than restore the first.
			if (operation is CreateItemOperation createdByUs && createdByUs.RequestedParentCoordinate != null
				&& createdByUs.BranchId.GetValueOrDefault() != Guid.Empty
				&& _contentStores != null && RepeatsARecordedGraph(createdByUs))
			{
				return (true, CreatedGraphRedoUnavailableReason);
			}
			// Any create or qualified copy reaching this point is a redo that cannot restore the
			// change, so it is refused instead of passed on.
			if (operation is CreateItemOperation || contractCopy?.SourceCoordinate != null || contractCopy?.TargetParentCoordinate != null)
			{
				return (true, "Redo is unavailable: the store does not make this item again; "
					+ "the change it recorded is a new creation.");
			}
			// False lets the caller apply the operation by another route.
			return (false, null);
		}
	}
}
