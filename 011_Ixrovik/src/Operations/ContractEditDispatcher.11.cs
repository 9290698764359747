using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>Runs an edit the way the site runs it: through <see cref="IContentStores"/>, watching the
/// answer it gets.</summary>
public sealed partial class ContractEditDispatcher
{
	private async Task<ContractDispatchResult> ReplayMultiReceiptRowAsync(EditOperation operation)
	{
		var envelope = operation.ContractHistory!;
		var steps = ContractHistory.StepsOf(operation);
		if (steps is null) { return ContractDispatchResult.Failed("This change was recorded by the contract path, but one of its coordinates can no longer be read. It cannot be undone."); }
		var backend = _stores.FindIssuer(envelope.BackendId);
		if (backend is null) { return ContractDispatchResult.Failed("The backend that made this change is no longer available, so it cannot be undone."); }
		if (backend.Undo is null) { return ContractDispatchResult.Failed("That backend does not implement undo."); }
		foreach (var step in steps)
		{
			if (step.Receipt.Undo is UndoAvailability.Expired) { return ContractDispatchResult.Failed("The undo window for this change has passed."); }
			if (step.Receipt.Undo is UndoAvailability.Unavailable unavailable) { return ContractDispatchResult.Failed(unavailable.Reason); }
		}

		var checkedKeys = new HashSet<string>(StringComparer.Ordinal);
		var echoFences = new List<(string Key, ContentRef Touched, RevisionToken Expected)>();
		// Each item's revision is checked once, before any write, so a changed item stops the
		// whole replay with nothing written yet.
		foreach (var step in steps)
		{
			var touched = step.Receipt.Touched[0];
			// A key is marked as seen before its fence is looked at, so a later step on the same
			// item is skipped even when this step has no fence.
			if (!checkedKeys.Add(KeyOf(touched))) { continue; }
			if (step.Fence is null) { continue; }
			var now = await RevisionNowAsync(backend, touched).ConfigureAwait(false);
			var expected = _chain.Expectation(touched, step.Fence);
			if (now is null) { return ContractDispatchResult.Failed("An item this change moved can no longer be read, so it cannot be put back."); }
			if (!string.Equals(now.Value, expected.Value, StringComparison.Ordinal))
			{
				throw new ContentRevisionConflictException(
					"An item this change moved has changed since (now at revision " + now.Value + "). Reload before undoing or redoing it.",
					ContentRevisionConflictKind.Changed, null);
			}
			echoFences.Add((KeyOf(touched), touched, expected));
		}

		var reversals = new List<MutationReceipt>();
		string? stopped = null;
		// Steps are replayed newest first, so each write is undone against the state the later
		// writes left behind.
		for (var index = steps.Count - 1; index >= 0; index--)
		{
			var receipt = steps[index].Receipt;
			var touched = receipt.Touched[0];
			var issued = receipt;
			// A receipt that carries a revision is reissued with the item's current revision,
			// since earlier replays in this loop may have moved it on.
			if (receipt.NewRevision is not null)
			{
				var current = await RevisionNowAsync(backend, touched).ConfigureAwait(false);
				if (current is null) { stopped = "an item could not be read before it was put back"; break; }
				issued = new MutationReceipt(
					receipt.Operation, receipt.Touched, receipt.Undo, current,
					receipt.ReplayPayload, receipt.IsConfirmed, receipt.Warnings, receipt.Placement);
			}
			var outcome = await backend.Undo.ReplayAsync(issued).ConfigureAwait(false);
			if (outcome is MutationOutcome.Succeeded applied)
			{
				reversals.Add(applied.Receipt);
				_changes?.Notify(new ChangeNotice(touched, ContentChangeKind.Saved, backend.BackendId));
				continue;
			}
			// A conflict becomes a reload error only while nothing has been written. After the
			// first reversal it is treated as a partial stop.
			if (reversals.Count == 0 && outcome is MutationOutcome.Conflict conflict)
			{
				throw new ContentRevisionConflictException(
					conflict.CurrentRevision is null
						? "An item this change moved has changed since. Reload before undoing or redoing it."
						: "An item this change moved has changed since (now at revision " + conflict.CurrentRevision.Value + "). Reload before undoing or redoing it.",
					ContentRevisionConflictKind.Changed, null);
			}
			stopped = OutcomeText(outcome);
			break;
		}
		if (stopped is not null)
		{
			// When some writes went through, the message gives the count and asks the user not to
			// repeat, because replaying again would apply the same writes twice.
			if (reversals.Count == 0) { return ContractDispatchResult.Failed(stopped); }
			return ContractDispatchResult.Failed(
				"Put back " + reversals.Count.ToString(CultureInfo.InvariantCulture) + " of this change's " + steps.Count.ToString(CultureInfo.InvariantCulture) +
				" writes, then stopped: " + stopped + " Reload the parent and review its order; do not repeat undo or redo.");
		}

		var restamped = new List<ContractHistoryStep>();
		var ends = new Dictionary<string, RevisionToken>(StringComparer.Ordinal);
		foreach (var receipt in reversals)
		{
			var touched = receipt.Touched[0];
			var key = KeyOf(touched);
			// An item's end revision is read once, after all writes, so every step on the same
			// item records the same final revision.
			if (!ends.TryGetValue(key, out var end))
			{
				// If the revision cannot be read now, the revision from the reversal's own receipt
				// stands in for it.
				end = await RevisionNowAsync(backend, touched).ConfigureAwait(false) ?? receipt.NewRevision;
				ends[key] = end;
			}
			restamped.Add(new ContractHistoryStep(receipt, end));
		}
		// If the recorded operation name does not parse, the history is stamped as a reorder.
		var operationCoordinate = Enum.TryParse<ContentOperation>(envelope.Operation, out var parsed)
			? parsed
			: ContentOperation.MoveToPosition;
		ContractHistory.StampMany(operation, restamped, backend.BackendId, operationCoordinate);
		// Each item's fence chain takes the restamped end revision, so a later undo or redo is
		// checked against the state it leaves.
		foreach (var step in restamped) { _chain.Record(step.Receipt.Touched[0], step.Fence!, null); }
		try
		{
			foreach (var echo in echoFences)
			{
				// Items that were checked but have no end revision are left out of the echo.
				if (!ends.TryGetValue(echo.Key, out var end) || end is null) { continue; }
				HistoryRevisionEchoes.Echo(
					operation,
					ContractCoordinates.ToCoordinate(_stores, echo.Touched),
					echo.Expected.Value,
					end.Value);
			}
		}
		catch (InvalidOperationException)
		{
			// When echoing fails, revision history is dropped from the operation rather than left
			// holding only some items.
			operation.HistoryRevisions = null;
		}
		return ContractDispatchResult.Ok();
	}

	/// <summary>The order a page's children take when the page itself cannot say they did.</summary>
	internal static IReadOnlyList<Guid>? OldReorderResult(
		IReadOnlyList<Guid> children,
		IReadOnlyList<Guid> items,
		int index)
	{
		// Items already above the insertion point leave the list before the insert, so the index
		// is shifted up by that many. Index 5 with two moved items above it becomes 3.
		var placed = items.Count(item =>
		{
			var found = IndexOf(children, item);
			return found >= 0 && found < index;
		});
		var target = Math.Max(0, index - placed);
		var remaining = children.Where(child => !items.Contains(child)).ToList();
		// An index past the end of what remains cannot be placed, so null comes back rather than
		// an order clamped to the end.
		if (target > remaining.Count) { return null; }
		remaining.InsertRange(target, items);
		return remaining;
	}

	/// <summary>The position each item of an order takes, so that counting children among the ones already moved gives the order
	/// asked for.</summary>
	internal static IReadOnlyList<int?> PlannedPositions(IReadOnlyList<Guid> children, IReadOnlyList<Guid> items, IReadOnlyList<Guid> target)
	{
		var simulated = children.ToList();
		var positions = new List<int?>();
		// Each pass plans one item against the simulated order left by the items before it, so a
		// position counts children after the earlier moves, not in the original list.
		for (var item = 0; item < items.Count; item++)
		{
			var position = PositionFor(simulated, items, item, target, false);
			positions.Add(position);
			if (position is null) { continue; }
			var from = IndexOf(simulated, items[item]);
			simulated.RemoveAt(from);
			// Taking the item out shifts later slots down by one. An item at 1 sent to position 4
			// lands at index 3 of the simulated list.
			simulated.Insert(Math.Max(0, position.Value - (from < position.Value ? 1 : 0)), items[item]);
		}
		return positions;
	}

	internal static int? PositionFor(
		IReadOnlyList<Guid> list,
		IReadOnlyList<Guid> items,
		int k,
		IReadOnlyList<Guid> target,
		bool stay)
	{
		var moving = items[k];
		var currentIndex = IndexOf(list, moving);
		var without = list.Where(child => child != moving).ToList();
		int wanted;
		// Every item after the first goes just after the item before it, so the items end up
		// together in their given order.
		if (k > 0)
		{
			wanted = IndexOf(without, items[k - 1]) + 1;
		}
		else
		{
			// Where the items belong among what does not move: just after the nearest ordered child
			// before them, or just before the nearest one after them.
			var firstKept = target.ToList().FindIndex(child => items.Contains(child));
			var lastKept = target.ToList().FindLastIndex(child => items.Contains(child));
			var after = target.Skip(lastKept + 1).Where(child => !items.Contains(child)).Select(child => (Guid?)child).FirstOrDefault();
			var before = target.Take(firstKept).Where(child => !items.Contains(child)).Select(child => (Guid?)child).LastOrDefault();
			if (after is not null) { wanted = IndexOf(without, after.Value); }
			else if (before is not null) { wanted = IndexOf(without, before.Value) + 1; }
			else { wanted = currentIndex; }
		}
		// A null position means the item already stands where it is wanted and needs no move,
		// unless the caller asks it to stay.
		if (currentIndex == wanted && !stay) { return null; }
		// Positions are counted with the moving item still in the list, so a move downward has to
		// step one past the item it follows. Wanted index 2, current index 0 gives position 3.
		return currentIndex <= wanted ? wanted + 1 : wanted;
	}

	private static int IndexOf(IReadOnlyList<Guid> list, Guid id)
	{
		for (var index = 0; index < list.Count; index++) { if (list[index] == id) { return index; } }
		return -1;
	}

	private static async Task<IReadOnlyList<ContentStub>?> ChildrenOfAsync(ContentBackend backend, ContentRef parent)
	{
		if (backend.Browse is null) { return null; }
		try
		{
			// Children are listed at the current version whatever version the parent points to, at
			// most 10000 of them. An incomplete listing counts as unreadable.
			var listing = await ContentListings.ChildrenBoundedAsync(backend.Browse, new ContentRef(parent.StoreId, parent.ItemId, parent.Locale, VersionSelector.Current), 10000).ConfigureAwait(false);
			return listing is not null && listing.IsComplete ? listing.Rows : null;
		}
		catch (Exception) { return null; }
	}

	private static bool HasVersionIn(ContentBackend backend, ContentRef child, string? locale)
	{
		// An item fixed at the "unversioned" version needs no version list to count as present.
		if (!child.Version.IsMoving && string.Equals(child.Version.Value, "unversioned", StringComparison.Ordinal)) { return true; }
		try
		{
			var versions = backend.Browse?.VersionsOf(child, locale);
			return versions is not null && versions.Count > 0;
		}
		catch (Exception) { return false; }
	}

	private static async Task<EditingView?> FreshViewAsync(ContentBackend backend, ContentRef reference)
	{
		try { return await backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(false); }
		catch (Exception) { return null; }
	}

	/// <summary>Notes and records one accepted outcome; gives the reason it could not be accepted.</summary>
	private string? Accept(MutationOutcome outcome, ContentBackend backend, List<MutationReceipt> receipts, string name, out bool half)
	{
		half = false;
		if (outcome is MutationOutcome.Succeeded done)
		{
			receipts.Add(done.Receipt);
			_changes?.Notify(new ChangeNotice(done.Receipt.Touched[0], ContentChangeKind.Saved, backend.BackendId));
			return null;
		}
		// Partial and uncertain outcomes flag that the store may hold part of the write, so the
		// caller knows the state is not just unchanged.
		half = outcome is MutationOutcome.Partial or MutationOutcome.Uncertain;
		return Quote(name) + " was not placed: " + OutcomeText(outcome);
	}

	private static string OutcomeText(MutationOutcome outcome) => outcome switch
	{
		MutationOutcome.Conflict => "the item or its parent changed while it was being placed. Reload and try again.",
		MutationOutcome.Rejected rejected => Describe(rejected),
		MutationOutcome.Partial partial => "the store applied part of it (" + string.Join("; ", partial.Remaining.Select(step => step.Description)) + ").",
		MutationOutcome.Uncertain => "the store did not confirm whether it was saved.",
		_ => "the store returned an outcome this version does not understand.",
	};

	private static ContractMultiPlacement Refused(string error) => new(error, null, 0, Array.Empty<Guid>());

	private static string Quote(string name) => "'" + name + "'";

	private static string KeyOf(ContentRef reference) => reference.StoreId + "|" + reference.ItemId.ToString("D") + "|" + reference.Locale + "|" + reference.Version.Value;

	private ContentOperation? OwnedContentRemovalOf(EditOperation operation)
	{
		if (operation is not RemoveComponentsOperation remove || remove.DatasourceDeletes is not { Count: > 0 }) { return null; }
		// Only the page's own layout is a removal that can take content down with it. A page that
		// does not exist, or that the store cannot be resolved for, simply is not one.
		if (ContractCoordinates.ToReference(_stores, operation.ExpectedCoordinate) is not { } page) { return null; }
		ContentBackend? backend;
		// A store that fails to resolve makes this not count as an owned-content removal.
		// Cancellation still propagates.
		try { backend = _stores.Resolve(page); }
		catch (Exception exception) when (exception is not OperationCanceledException) { backend = null; }
		return backend is not null && ComposedStore.PageLayoutsOf(backend).GetValueOrDefault() == ContentPageLayouts.Composed
			? ContentOperation.CompositionRemove
			: null;
	}

	/// <summary>Looks at what the store knows before the removal is asked of it: the page's own composition is the only
	/// thing naming which components it removes, so a removal answered without naming its components' content would have been
	/// announced complete anyway. Answers why the removal cannot run, or nothing when it can.</summary>
	private static async Task<string?> OwnedContentRemovalRefusalAsync(
		ContentBackend backend,
		ContentRef page,
		RemoveComponentsOperation remove)
	{
		var named = remove.ComponentIds ?? new List<string>();
		var deletes = remove.DatasourceDeletes;
		// Every named component needs exactly one delete and no delete may name an unlisted
		// component. With two components and one delete, the removal is refused before the store
		// is read.
		if (named.Count == 0 || deletes.Count != named.Count
			|| deletes.Select(delete => delete.ComponentId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != deletes.Count
			|| deletes.Any(delete => !named.Any(id => CompositionRead.SameComponent(id, delete.ComponentId))))
		{
			return OwnedContentRemovalIncompleteRefusal;
		}
		var composition = await backend.Composition.LoadCompositionAsync(page).ConfigureAwait(false);
		if (composition is null)
		{
			return "The store '" + page.StoreId + "' answered no composition for this page. Nothing was removed.";
		}
		foreach (var delete in deletes)
		{
			// A delete has to name the same store and item as the content the page's own
			// composition shows for that component. Otherwise the removal could report complete
			// while content stays behind.
			var datasource = composition.Slots.SelectMany(slot => slot.Components)
				.FirstOrDefault(component => CompositionRead.SameComponent(component.InstanceKey, delete.ComponentId))?.DataSource;
			if (datasource is null || datasource.ItemId != delete.Coordinate.Item.ItemId
				|| !string.Equals(datasource.StoreId, delete.Coordinate.Item.StoreId, StringComparison.Ordinal))
			{
				return OwnedContentRemovalIncompleteRefusal;
			}
		}
		return null;
	}

	/// <summary>The revision each named component's content was read at, keyed the way the removal's component identifiers
	/// and the composition name it; nothing when none of its deletes names the revision read.</summary>
	private static IReadOnlyDictionary<string, RevisionToken>? ContentFencesOf(RemoveComponentsOperation remove)
	{
		var fences = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
		foreach (var delete in remove.DatasourceDeletes ?? new List<ComponentDatasourceDeleteExpectation>())
		{
			var id = (remove.ComponentIds ?? new List<string>()).FirstOrDefault(candidate => CompositionRead.SameComponent(candidate, delete.ComponentId));
			// A delete with a blank revision sets no fence for its component.
			if (id != null && !string.IsNullOrWhiteSpace(delete.ExpectedRevision))
			{
				fences[id] = RevisionToken.From(delete.ExpectedRevision);
			}
		}
		return fences.Count == 0 ? null : fences;
	}

	/// <summary>The one content fence apiece each removed component is owed, from the one the base removal fences through and
	/// the one each of its content deletes fences through, neither contradicting the other; nothing when both say nothing, the
	/// contradiction itself when they name two different revisions of the same content.</summary>
	internal static IReadOnlyDictionary<string, RevisionToken>? MergeContentFences(
		IReadOnlyList<string> removed,
		IReadOnlyDictionary<string, RevisionToken>? fromBase,
		IReadOnlyDictionary<string, RevisionToken>? fromDeletes,
		out string? contradiction)
	{
		contradiction = null;
		var fences = new Dictionary<string, RevisionToken>(StringComparer.OrdinalIgnoreCase);
		foreach (var id in removed ?? Array.Empty<string>())
		{
			var stated = Stated(fromBase, id);
			var outer = Stated(fromDeletes, id);
			// Agreeing fences merge into one. Two different revisions for the same component
			// refuse the whole removal rather than choosing one of them.
			if (stated is not null && outer is not null && !string.Equals(stated.Value, outer.Value, StringComparison.Ordinal))
			{
				contradiction = "The removal names two different revisions for the content of component " + id + " (the page as you read it, and the delete). Nothing was removed; read the page again.";
				return null;
			}
			// The revision from the base removal wins when both say the same. Either one alone is
			// enough.
			var fence = stated ?? outer;
			if (fence is not null) { fences[id] = fence; }
		}
		return fences.Count == 0 ? null : fences;
	}

	private static RevisionToken? Stated(IReadOnlyDictionary<string, RevisionToken>? fences, string id)
		=> fences?.FirstOrDefault(fence => CompositionRead.SameComponent(fence.Key, id)).Value;

	/// <summary>Refuses, with the name that has to change, a field set that includes a field that must hold a parent link or an
	/// owner link - named by its role, as much as by its name. Nothing when the type has no such
	/// field.</summary>
	internal static string? StoreSetLinkInitialFieldRefusal(ContentTypeView type, IEnumerable<Guid> fieldIds)
	{
		// The ids are materialised once so each Contains check does not enumerate the caller's
		// sequence again.
		var ids = fieldIds as ICollection<Guid> ?? fieldIds.ToList();
		// The parent link is checked first, so a set holding both link fields is refused for its
		// parent field.
		if (type.FieldPlaying(ContentFieldRole.ParentLink) is { } parentField && ids.Contains(parentField.FieldId))
		{
			return ContentParentLink.InitialFieldRefusal(parentField.Name);
		}
		return type.FieldPlaying(ContentFieldRole.OwnerLink) is { } ownerField && ids.Contains(ownerField.FieldId)
			? ContentOwnerLink.InitialFieldRefusal(ownerField.Name)
			: null;
	}

	/// <summary>Refuses a save that would change a link field by hand - on the field that holds the item's
	/// parent, whatever it is called; or on the field that holds the owner link, whatever
	/// it is called. Nothing when the save does not change one, or the store names no metadata the check
	/// could read.</summary>
	internal static string? StoreSetLinkSaveRefusal(ContentBackend backend, EditingView view, string name)
	{
		if (backend.Types is null) { return null; }
		ContentTypeView? type;
		// If the type cannot be described, the save goes ahead unchecked rather than failing on
		// missing metadata.
		try { type = backend.Types.DescribeType(view.Reference.StoreId, view.Schema.TypeKey); }
		catch (Exception) { return null; }
		var parentField = type?.FieldPlaying(ContentFieldRole.ParentLink);
		// Field names are compared ignoring case, so a save to the link field spelt in a different
		// case is still refused.
		if (parentField is not null && string.Equals(parentField.Name, name, StringComparison.OrdinalIgnoreCase))
		{
			return ContentParentLink.SaveRefusal(parentField.Name);
		}
		var ownerField = type?.FieldPlaying(ContentFieldRole.OwnerLink);
		return ownerField is not null && string.Equals(ownerField.Name, name, StringComparison.OrdinalIgnoreCase)
			? ContentOwnerLink.SaveRefusal(ownerField.Name)
			: null;
	}

	/// <summary>
	/// Replayable receipts from a partial outcome's completed steps, in completion order.
	/// </summary>
	internal static IReadOnlyList<MutationReceipt> UndoableReceiptsOf(MutationOutcome.Partial partial)
	{
		if (partial is null) { throw new ArgumentNullException(nameof(partial)); }
		return partial.Completed
			.Select(step => step.Receipt)
			.Where(receipt => receipt is not null && IsReplayable(receipt))
			.Select(receipt => receipt!)
			.ToList();
	}
}
