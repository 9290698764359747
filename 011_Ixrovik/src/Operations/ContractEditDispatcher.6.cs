/*
 * Routes duplicate, rename and old-style history rows onto a store's editing contract, and records
 * revision links for writes the dispatcher makes itself. The Try methods share one path: resolve a
 * backend (and for duplicates a route binding), run one mutation or legacy replay, pass the
 * outcome through Complete, then stamp the operation only on success. When a precondition is
 * missing they return NotHandled, and they return Failed only when the store or the input refuses
 * the change. The static shape helpers classify history rows by operation type and expectation
 * fields, and the legacy replay methods use them to pick a target and build the record they
 * replay. The revision chain in _chain is shared by the own-write and undo-restoration recorders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Layout;

namespace Ixrovik.Operations
{
	public sealed partial class ContractEditDispatcher
	{
		/// <summary>
		/// Adds one own step to _chain and keeps a matching HistoryOwnStep on the row, stamped with
		/// _chain.Now. It skips the step when any input is null or the session is Guid.Empty. It
		/// also skips when the write produced no new revision: fencedOn "r1" with produced "r1"
		/// returns without recording anything.
		/// </summary>
		private void RecordOwnWrite(ContentRef written, RevisionToken fencedOn, RevisionToken produced, EditOperation row, Guid session)
		{
			if (written == null || fencedOn == null || produced == null || session == Guid.Empty || string.Equals(fencedOn.Value, produced.Value, StringComparison.Ordinal))
			{
				return;
			}
			_chain.RecordOwnStep(written, fencedOn, produced, session);
			HistoryOwnStep.Keep(row, new HistoryOwnStep(written, fencedOn, produced, session, _chain.Now));
		}

		/// <summary>
		/// On replay the session comes from the ambient EditSession scope, not from the row, and is
		/// Guid.Empty when no scope is active. RecordOwnWrite then records nothing for that step.
		/// </summary>
		private static Guid StepSessionOf(EditOperation operation, bool replay)
		{
			if (replay)
			{
				return AmbientScope<EditSession, EditSessionContextSwitcher>.CurrentValue?.SessionId ?? Guid.Empty;
			}
			return operation.SessionId;
		}

		/// <summary>
		/// Links a produced revision back to the revision it restored in _chain. Blank inputs are
		/// ignored. ArgumentException and KeyNotFoundException during resolution or recording are
		/// swallowed, so no link is made and no error surfaces, while any other exception still
		/// propagates.
		/// </summary>
		internal void RecordUndoRestoration(ContentEditCoordinate coordinate, string produced, string restoredTo)
		{
			if (coordinate == null || string.IsNullOrWhiteSpace(produced) || string.IsNullOrWhiteSpace(restoredTo))
			{
				return;
			}
			try
			{
				ContentRef contentRef = ContractCoordinates.ToReference(_stores, coordinate);
				if (contentRef != null)
				{
					_chain.Record(contentRef, RevisionToken.From(produced), RevisionToken.From(restoredTo));
				}
			}
			catch (ArgumentException)
			{
			}
			catch (KeyNotFoundException)
			{
			}
		}

		/// <summary>
		/// Resolves the field name in this order: the given name if the view has it, then the field
		/// found by id, then a field whose name equals the id in "D" form, compared ignoring case.
		/// It returns null when the name is unknown and the id is empty, or when nothing matches.
		/// </summary>
		private static string FieldNameOf(EditFieldOperation field, EditingView view)
		{
			if (!string.IsNullOrWhiteSpace(field.FieldName) && view.Field(field.FieldName) != null)
			{
				return field.FieldName;
			}
			if (field.FieldId == Guid.Empty)
			{
				return null;
			}
			FieldValue fieldValue = view.Field(field.FieldId);
			if (fieldValue != null)
			{
				return fieldValue.Name;
			}
			return view.Fields.FirstOrDefault((FieldValue candidate) => string.Equals(candidate.Name, field.FieldId.ToString("D"), StringComparison.OrdinalIgnoreCase))?.Name;
		}

		/// <summary>
		/// Takes only exactly one non-blank source component id, a resolvable expected coordinate
		/// and an expected revision. It also needs a binding decided as contract, an issuing
		/// backend and a duplication extension for that backend's store. Any missing piece returns
		/// NotHandled.
		/// </summary>
		internal async Task<ContractDispatchResult> TryDuplicateAsync(DuplicateComponentsOperation duplicate)
		{
			if (duplicate.SourceComponentIds == null || duplicate.SourceComponentIds.Count != 1 || string.IsNullOrWhiteSpace(duplicate.SourceComponentIds[0]))
			{
				return ContractDispatchResult.NotHandled;
			}
			ContentRef contentRef = ContractCoordinates.ToReference(_stores, duplicate.ExpectedCoordinate);
			if (contentRef == null || string.IsNullOrWhiteSpace(duplicate.ExpectedRevision))
			{
				return ContractDispatchResult.NotHandled;
			}
			RevisionToken expected = RevisionToken.From(duplicate.ExpectedRevision);
			// The binding is looked up for the expected revision, so a stale revision yields no
			// binding and NotHandled.
			ContractRouteBinding contractRouteBinding = _bindings.FindComposition(contentRef, expected);
			if (contractRouteBinding == null || !contractRouteBinding.Decision.IsContract)
			{
				return ContractDispatchResult.NotHandled;
			}
			ContentBackend contentBackend = _stores.FindIssuer(contractRouteBinding.Route.BackendId);
			if (contentBackend == null)
			{
				return ContractDispatchResult.NotHandled;
			}
			IComponentDuplicationExtension value = _extensions.Of<IComponentDuplicationExtension>(contentBackend.StoreId);
			if (value == null)
			{
				return ContractDispatchResult.NotHandled;
			}
			// Defaults for the direct path: the write lands on the binding's reference, and a null
			// fencedOn means the write is fenced on expected.
			ContentRef writtenAt = contractRouteBinding.Reference;
			string fencedOn = null;
			MutationOutcome mutationOutcome;
			// Uses the rule path only when the row carries a composition base and the backend
			// supports composition. A refusal there ends as Failed, and otherwise the rule
			// supplies the outcome, the written reference and the fence revision.
			if (duplicate.CompositionBase != null && contentBackend.Composition != null)
			{
				ComposedUnderRule composedUnderRule = await DuplicateUnderRuleAsync(contentBackend, value, duplicate, contractRouteBinding, duplicate.CompositionBase).ConfigureAwait(continueOnCapturedContext: false);
				if (composedUnderRule.Refusal != null)
				{
					return ContractDispatchResult.Failed(composedUnderRule.Refusal);
				}
				mutationOutcome = composedUnderRule.Outcome;
				writtenAt = composedUnderRule.WrittenAt;
				fencedOn = composedUnderRule.FencedOn?.Value;
			}
			else
			{
				mutationOutcome = await value.DuplicateAsync(new ComponentDuplication(contractRouteBinding.Reference, expected, duplicate.SourceComponentIds[0], contractRouteBinding.Layer)).ConfigureAwait(continueOnCapturedContext: false);
			}
			// Complete runs on every outcome. The fence passed to it is the rule's fenced revision
			// when there is one, else expected.
			ContractDispatchResult result = Complete(mutationOutcome, duplicate, null, writtenAt, contentBackend.BackendId, null, null, null, null, legacyReplay: false, replay: false, null, null, undo: false, (fencedOn != null) ? RevisionToken.From(fencedOn) : expected, merged: false);
			// Only a success stamps the new component onto the row and records the fenced write.
			// On the direct path fencedOn is still null here.
			if (mutationOutcome is MutationOutcome.Succeeded succeeded)
			{
				StampDuplicate(duplicate, succeeded.Receipt.Placement);
				StateFencedWrite(duplicate, fencedOn, expected.Value);
			}
			return result;
		}

		/// <summary>
		/// A null placement leaves the row untouched. The title falls back to "component" when the
		/// display name is blank, and a DisplayName of "Hero" gives "Duplicate Hero".
		/// </summary>
		internal static void StampDuplicate(DuplicateComponentsOperation duplicate, PlacedComponent placement)
		{
			if (placement != null)
			{
				duplicate.ComponentIds = new List<string> { placement.InstanceKey };
				duplicate.Title = "Duplicate " + (string.IsNullOrWhiteSpace(placement.DisplayName) ? "component" : placement.DisplayName);
				duplicate.Focus = placement.InstanceKey;
			}
		}

		/// <summary>
		/// Only the operation is null-checked. The item coordinate goes to RenameNowAsync as given.
		/// </summary>
		public async Task<ContractDispatchResult> TryRenameAsync(RenameItemOperation operation, ContentEditCoordinate item)
		{
			if (operation == null)
			{
				throw new ArgumentNullException("operation");
			}
			return await RenameNowAsync(operation, operation.NewName, item).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>
		/// Renames component content only on stores whose page layouts are Carried. A failure while
		/// resolving the store counts as no backend and gives NotHandled. Cancellation is not
		/// caught and propagates.
		/// </summary>
		public async Task<ContractDispatchResult> TryRenameComponentContentAsync(RenameComponentOperation operation, ContentEditCoordinate content)
		{
			if (operation == null)
			{
				throw new ArgumentNullException("operation");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			ContentBackend contentBackend;
			try
			{
				contentBackend = _stores.Resolve(content.Item.StoreId);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				contentBackend = null;
			}
			if (contentBackend == null || ComposedStore.PageLayoutsOf(contentBackend) != ContentPageLayouts.Carried)
			{
				return ContractDispatchResult.NotHandled;
			}
			return await RenameNowAsync(operation, operation.NewName, content).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>
		/// A blank name fails before any store call. The pre-rename description is captured first,
		/// and is null when the backend has no Browse, so StampStructuralResult can compare before
		/// and after. The rename is fenced on the loaded view's revision.
		/// </summary>
		private async Task<ContractDispatchResult> RenameNowAsync(EditOperation operation, string newName, ContentEditCoordinate item)
		{
			if (string.IsNullOrWhiteSpace(newName))
			{
				return ContractDispatchResult.Failed("The new name cannot be empty; nothing was renamed.");
			}
			(ContentBackend Backend, EditingView View, string Failure) tuple = await EditingViewOf(item, ContentOperation.Rename).ConfigureAwait(continueOnCapturedContext: false);
			if (tuple.Failure != null)
			{
				return ContractDispatchResult.Failed(tuple.Failure);
			}
			ContentBackend backend = tuple.Backend;
			ContentRef reference = tuple.View.Reference;
			ContentStub before = backend.Browse?.Describe(reference);
			MutationOutcome mutationOutcome = await backend.Mutations.RenameAsync(new ContentRename(reference, tuple.View.Revision, newName)).ConfigureAwait(continueOnCapturedContext: false);
			// On success the first touched reference becomes the target, since the rename may move
			// the item. On failure the original reference is used.
			ContentRef target = ((mutationOutcome is MutationOutcome.Succeeded succeeded) ? succeeded.Receipt.Touched[0] : reference);
			ContractDispatchResult result = Complete(mutationOutcome, operation, null, target, backend.BackendId, null, null, null, null, legacyReplay: false, replay: false, null, null, undo: false, null, merged: false);
			if (mutationOutcome is MutationOutcome.Succeeded succeeded2)
			{
				StampStructuralResult(operation, succeeded2.Receipt, before, tuple.View);
			}
			return result;
		}

		/// <summary>
		/// With reason "x" the message gets " (x)" before "; nothing was saved."; with a blank
		/// reason the parentheses are left out.
		/// </summary>
		internal static string NotOnContractRefusal(string reason)
		{
			return "The store does not take this change on its editing contract" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : (" (" + reason + ")")) + "; nothing was saved.";
		}

		/// <summary>
		/// Returns null when the patch may go through the contract route, else the refusal text
		/// carrying the route's reason.
		/// </summary>
		internal static string FieldCarried(ContentBackend backend, EditingView view, string name, FieldPatch patch)
		{
			EditingRouteDecision editingRouteDecision = ContractEditingRoute.DecideForPatch(backend, ContentOperation.Save, view, patch);
			if (!editingRouteDecision.IsContract)
			{
				return NotOnContractRefusal(editingRouteDecision.Reason);
			}
			return null;
		}

		/// <summary>
		/// True only for a non-contract row with no expectation fields whose shape is Save or
		/// Rename, is in the replayable set, and has a resolvable target. The target check includes
		/// a blocking load of the editing view.
		/// </summary>
		internal bool ReplaysUnrecordedLegacy(EditOperation operation)
		{
			if (operation == null || ContractHistory.IsContractRow(operation) || HasExpectation(operation))
			{
				return false;
			}
			ContentOperation? contentOperation = LegacyShapeOf(operation);
			if (!contentOperation.HasValue || IsStructuralShape(contentOperation.Value) || !BuildsLegacyRecordFor(contentOperation.Value))
			{
				return false;
			}
			ContentRef reference;
			ContentBackend backend;
			RevisionToken expected;
			return UnrecordedTarget(operation, out reference, out backend, out expected);
		}

		internal static bool BuildsLegacyRecordFor(ContentOperation member)
		{
			return LegacyChange.Replayable.Contains(member);
		}

		/// <summary>
		/// Setting any one of the three expectation fields counts as having an expectation.
		/// </summary>
		private static bool HasExpectation(EditOperation operation)
		{
			if (operation.ExpectedCoordinate == null && operation.ExpectedRevision == null)
			{
				return operation.ExpectedLayoutKind != null;
			}
			return true;
		}

		/// <summary>
		/// Returns null when the field has neither id nor name. The name is trimmed only when the
		/// id is empty, because the name is then the only key.
		/// </summary>
		private static LegacyFieldChange LegacyFieldChangeOf(EditFieldOperation field)
		{
			if (field.FieldId == Guid.Empty && string.IsNullOrWhiteSpace(field.FieldName))
			{
				return null;
			}
			return new LegacyFieldChange(field.FieldId, (field.FieldId == Guid.Empty) ? field.FieldName.Trim() : field.FieldName, field.OldValue, field.Value);
		}

		/// <summary>
		/// Replays a Save or Rename row that carries no contract record, against the revision
		/// UnrecordedTarget found. Complete marks it as a replay but not a legacy replay. On
		/// success the expected revision is echoed into the row's history.
		/// </summary>
		private async Task<ContractDispatchResult> TryUnrecordedLegacyAsync(EditOperation operation, ContentOperation member, ReplayDirection direction)
		{
			if (!UnrecordedTarget(operation, out var reference, out var backend, out var expected))
			{
				return ContractDispatchResult.NotHandled;
			}
			LegacyChange change;
			if (member == ContentOperation.Rename)
			{
				// The casts rely on member matching the row type as LegacyShapeOf maps them. A
				// mismatch throws InvalidCastException.
				RenameItemOperation renameItemOperation = (RenameItemOperation)operation;
				// Both names must be non-empty, or the replay could not state what to rename from
				// and to.
				if (string.IsNullOrEmpty(renameItemOperation.OldName) || string.IsNullOrEmpty(renameItemOperation.NewName))
				{
					return ContractDispatchResult.NotHandled;
				}
				change = new LegacyChange(ContentOperation.Rename, reference, expected, direction, null, renameItemOperation.OldName, renameItemOperation.NewName, null, null, null, null, null, null, null, null, null, permanent: false, null);
			}
			else
			{
				LegacyFieldChange legacyFieldChange = LegacyFieldChangeOf((EditFieldOperation)operation);
				if (legacyFieldChange == null)
				{
					return ContractDispatchResult.Failed(LegacyFieldUnnamedRefusal);
				}
				change = new LegacyChange(ContentOperation.Save, reference, expected, direction, new LegacyFieldChange[1] { legacyFieldChange }, null, null, null, null, null, null, null, null, null, null, null, permanent: false, null);
			}
			MutationOutcome mutationOutcome = await backend.Undo.ReplayLegacyAsync(change).ConfigureAwait(continueOnCapturedContext: false);
			ContractDispatchResult result = Complete(mutationOutcome, operation, null, reference, backend.BackendId, null, null, null, null, legacyReplay: false, replay: true, null, null, undo: false, null, merged: false);
			if (mutationOutcome is MutationOutcome.Succeeded)
			{
				HistoryRevisionEchoes.Echo(operation, expected.Value, operation.ContentWriteReceipt);
			}
			return result;
		}

		/// <summary>
		/// Works in three guarded stages, and the out values may be partly set when it returns
		/// false. Stage one needs a coordinate with version above zero. It takes the store id from
		/// StoreNamed, or the raw id if Resolve finds a backend, and needs a non-moving reference
		/// and a backend with Undo, Browse and ReplayLegacy. Any exception there returns false.
		/// </summary>
		private bool UnrecordedTarget(EditOperation operation, out ContentRef reference, out ContentBackend backend, out RevisionToken expected)
		{
			reference = null;
			backend = null;
			expected = null;
			if (!HistoryTargetCoordinates.TryGet(operation, out var coordinate) || coordinate.Version <= 0)
			{
				return false;
			}
			try
			{
				string text = _stores.StoreNamed(coordinate.Item.StoreId)?.Id;
				if (string.IsNullOrWhiteSpace(text))
				{
					text = ((_stores.Resolve(coordinate.Item.StoreId) != null) ? coordinate.Item.StoreId : null);
				}
				if (text == null)
				{
					return false;
				}
				reference = ContractCoordinates.ToReference(_stores, new ContentEditCoordinate(new ContentItemAddress(text, coordinate.Item.ItemId), coordinate.Locale, coordinate.Version));
				if (reference == null || reference.IsMoving)
				{
					return false;
				}
				backend = _stores.Resolve(reference);
				if (backend?.Undo == null || backend.Browse == null || !backend.Capabilities.Supports(ContentOperation.ReplayLegacy))
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			try
			{
				// The view is loaded synchronously. A save-checked view rules the item out.
				// ContentWriteUnavailableException is tolerated so that expected stays null and
				// the browse fallback below is used.
				EditingView editingView = backend.Editable.LoadForEditingAsync(reference).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter()
					.GetResult();
				if (editingView == null || editingView.IsSaveChecked)
				{
					return false;
				}
				expected = editingView.Revision;
			}
			catch (ContentWriteUnavailableException)
			{
			}
			catch (Exception)
			{
				return false;
			}
			try
			{
				VersionSelector version = reference.Version;
				if (expected == null)
				{
					// Fallback: the revision of the listed version whose selector equals the
					// reference's version. The method succeeds only if some revision was found.
					expected = backend.Browse.VersionsOf(reference, reference.Locale)?.FirstOrDefault((ContentVersion candidate) => candidate.Selector.Equals(version))?.Revision;
				}
			}
			catch (Exception)
			{
				return false;
			}
			return expected != null;
		}

		/// <summary>
		/// Maps a row type to the shape its replay uses. A copy row counts as Copy only when it has
		/// no source coordinate, no target parent coordinate and no created-graph receipt, and
		/// otherwise gets no shape. Unlisted types also get no shape.
		/// </summary>
		internal static ContentOperation? LegacyShapeOf(EditOperation operation)
		{
			switch (operation)
			{
				case EditFieldOperation _:
					return ContentOperation.Save;
				case RenameItemOperation _:
					return ContentOperation.Rename;
				case MoveItemsOperation _:
					return ContentOperation.Move;
				case ConvertToSharedOperation _:
					return ContentOperation.MoveWithNewName;
				case DeleteItemsOperation _:
					return ContentOperation.Delete;
				case AddVersionOperation _:
					return ContentOperation.AddVersion;
				case RemoveVersionOperation _:
					return ContentOperation.RemoveVersion;
				case ChangeTemplateOperation _:
					return ContentOperation.ChangeType;
				case CopyItemsOperation copyItemsOperation:
					if (copyItemsOperation.SourceCoordinate == null && copyItemsOperation.TargetParentCoordinate == null && copyItemsOperation.CreatedGraphReceipt == null)
					{
						return ContentOperation.Copy;
					}
					return null;
				case CloneItemsOperation _:
					return ContentOperation.Copy;
				case ImportItemsOperation _:
					return ContentOperation.Create;
				default:
					return null;
			}
		}

		/// <summary>
		/// Every shape except Save and Rename is structural.
		/// </summary>
		internal static bool IsStructuralShape(ContentOperation shape)
		{
			if (shape != ContentOperation.Save)
			{
				return shape != ContentOperation.Rename;
			}
			return false;
		}

		/// <summary>
		/// Redo is possible by record only for Move, Delete, AddVersion, RemoveVersion and
		/// ChangeType. Copy, Create, MoveWithNewName and the others cannot be redone this way.
		/// </summary>
		private static bool RedoesByRecord(ContentOperation shape)
		{
			switch (shape)
			{
				case ContentOperation.Move:
				case ContentOperation.Delete:
				case ContentOperation.AddVersion:
				case ContentOperation.RemoveVersion:
					return true;
				default:
					return shape == ContentOperation.ChangeType;
			}
		}

		/// <summary>
		/// Non-contract rows with a structural shape qualify. A row with expectation fields
		/// qualifies only if it is a conditional structural row.
		/// </summary>
		internal static bool IsLegacyStructuralRow(EditOperation operation)
		{
			if (operation == null || ContractHistory.IsContractRow(operation))
			{
				return false;
			}
			if (HasExpectation(operation) && !IsConditionalStructuralRow(operation))
			{
				return false;
			}
			ContentOperation? contentOperation = LegacyShapeOf(operation);
			if (contentOperation.HasValue)
			{
				return IsStructuralShape(contentOperation.Value);
			}
			return false;
		}

		/// <summary>
		/// A conditional row is non-contract, has an expected coordinate and a non-blank expected
		/// revision but no layout kind. It is also either a move of one item with no target index
		/// or a delete of one item.
		/// </summary>
		internal static bool IsConditionalStructuralRow(EditOperation operation)
		{
			if (operation != null && !ContractHistory.IsContractRow(operation) && operation.ExpectedCoordinate != null && !string.IsNullOrWhiteSpace(operation.ExpectedRevision) && operation.ExpectedLayoutKind == null)
			{
				if (operation is MoveItemsOperation moveItemsOperation && moveItemsOperation.ItemIds?.Count == 1 && !moveItemsOperation.TargetIndex.HasValue)
				{
					return true;
				}
				if (operation is DeleteItemsOperation deleteItemsOperation)
				{
					return deleteItemsOperation.Items?.Count == 1;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// A contract row flagged LegacyReplay counts only when it is not multi-receipt.
		/// </summary>
		internal static bool IsLegacyReplayRow(EditOperation operation)
		{
			if (ContractHistory.IsContractRow(operation) && operation.ContractHistory.LegacyReplay)
			{
				return !ContractHistory.IsMultiReceiptRow(operation);
			}
			return false;
		}

		/// <summary>
		/// Legacy replay rows always redo through the store. Legacy structural rows do so only when
		/// their shape redoes by record. Value is safe here because IsLegacyStructuralRow is true
		/// only when a shape exists.
		/// </summary>
		internal static bool RedoesThroughStore(EditOperation operation)
		{
			if (!IsLegacyReplayRow(operation))
			{
				if (IsLegacyStructuralRow(operation))
				{
					return RedoesByRecord(LegacyShapeOf(operation).Value);
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Redo is refused as NotHandled for shapes that cannot be redone by record. The store
		/// comes from the row's store name via ServedStoreId, and both it and the backend's replay
		/// support must resolve.
		/// </summary>
		private async Task<ContractDispatchResult> TryStructuralLegacyAsync(EditOperation operation, ContentOperation shape, ReplayDirection direction)
		{
			if (HasExpectation(operation) && !IsConditionalStructuralRow(operation))
			{
				return ContractDispatchResult.NotHandled;
			}
			if (direction == ReplayDirection.Redo && !RedoesByRecord(shape))
			{
				return ContractDispatchResult.NotHandled;
			}
			string text = ServedStoreId(StoreNameOf(operation));
			if (text == null)
			{
				return ContractDispatchResult.NotHandled;
			}
			ContentBackend backend;
			try
			{
				backend = _stores.Resolve(text);
			}
			catch (Exception)
			{
				return ContractDispatchResult.NotHandled;
			}
			if (backend?.Undo == null || backend.Browse == null || !backend.Capabilities.Supports(ContentOperation.ReplayLegacy))
			{
				return ContractDispatchResult.NotHandled;
			}
			LegacyChange change;
			string failure;
			try
			{
				// An ArgumentException while building the record becomes a Failed result carrying
				// its message. A null record without a failure text stays NotHandled.
				change = RecordOf(operation, shape, direction, text, backend, out failure);
			}
			catch (ArgumentException ex)
			{
				change = null;
				failure = "This change was recorded by the old editing route in a shape its store cannot replay. " + ex.Message;
			}
			if (change == null)
			{
				return (failure == null) ? ContractDispatchResult.NotHandled : ContractDispatchResult.Failed(failure);
			}
			MutationOutcome mutationOutcome = await backend.Undo.ReplayLegacyAsync(change).ConfigureAwait(continueOnCapturedContext: false);
			ContentRef target = RecordedReference(change, mutationOutcome);
			// Copy and Create replays finish through CompleteCreatedRemoved instead of the normal
			// completion.
			if (shape == ContentOperation.Copy || shape == ContentOperation.Create)
			{
				return CompleteCreatedRemoved(mutationOutcome, operation, target, backend.BackendId);
			}
			ContractDispatchResult result = Complete(mutationOutcome, operation, null, target, backend.BackendId, null, null, null, null, legacyReplay: true, replay: true, null, null, undo: false, null, merged: false);
			// The revision is echoed only when it is a real one, not the AbsentTarget or
			// VersionlessTarget marker.
			if (mutationOutcome is MutationOutcome.Succeeded && !change.ExpectedRevision.Equals(LegacyChange.AbsentTarget) && !change.ExpectedRevision.Equals(LegacyChange.VersionlessTarget))
			{
				HistoryRevisionEchoes.Echo(operation, change.ExpectedRevision.Value, operation.ContentWriteReceipt);
			}
			return result;
		}

		/// <summary>
		/// On failure this defers to Complete. On success it announces the target as Deleted (only
		/// when _changes is set) and returns a plain Ok without calling Complete.
		/// </summary>
		private ContractDispatchResult CompleteCreatedRemoved(MutationOutcome outcome, EditOperation operation, ContentRef target, string backendId)
		{
			if (!(outcome is MutationOutcome.Succeeded))
			{
				return Complete(outcome, operation, null, target, backendId, null, null, null, null, legacyReplay: false, replay: true, null, null, undo: false, null, merged: false);
			}
			_changes?.Notify(new ChangeNotice(target, ContentChangeKind.Deleted, backendId));
			return ContractDispatchResult.Ok();
		}
	}
}
