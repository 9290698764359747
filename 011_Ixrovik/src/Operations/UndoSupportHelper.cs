/*
 * Decides whether each journaled edit operation can still be undone and records the verdict in
 * UndoSupported and UndoNotSupportedReason. PopulateUndoSupport resets the flag to true and then
 * runs a fixed chain of checks: store provenance, nothing-written history, provider copy and
 * layout evidence, journal reasons, write receipts, session and publish. It returns at the first
 * check that fails. Contract rows go to PopulateContractRowUndoSupport, and other operations get
 * per-type evidence checks. PopulateCurrentUndoSupport then rechecks operations still marked
 * undoable against the current state of their target, using either a caller-supplied validator or
 * GetTargetUnavailableReason against the resolved store. Because checks only ever turn undo off,
 * the reason that is kept comes from the first check that failed.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Naming;
using System;
using System.Linq;

namespace Ixrovik.Operations
{
	internal static class UndoSupportHelper
	{
		/// <summary>
		/// Used by every branch of GetTargetUnavailableReason that finds the descriptor unusable or
		/// the item, language or version missing.
		/// </summary>
		private const string TargetGoneReason =
			"Not undoable: the target item or language version no longer exists or is not accessible.";
		private const string FieldGoneReason =
			"Not undoable: the edited field no longer exists.";

		/// <summary>
		/// Used below when a create has no created-graph evidence and fails the replayable-create
		/// test.
		/// </summary>
		internal const string CreateIdentityUnavailableReason =
			"Not undoable: the provider did not supply an immutable creation identity, so the original created root cannot be distinguished from a replacement item.";
		internal const string CopyIdentityUnavailableReason =
			"Not undoable: the provider did not supply an immutable copy-creation identity, so the original copied root cannot be distinguished from a replacement item.";

		/// <summary>
		/// Names why an edit cannot be undone when the item or field it set has since been
		/// deleted, or null when it can. A field is only checked when its name is a content
		/// field, by reading its value from the target's store.
		/// </summary>
		private static string GetTargetUnavailableReason(ItemDescriptor target, Guid? fieldId, string fieldName)
		{
			Guid itemId;
			// A null descriptor, an unparsable or empty id, or a blank store or language counts as
			// gone, because no lookup could find it.
			if (target == null || !Guid.TryParse(target.Id, out itemId)
				|| itemId == Guid.Empty || string.IsNullOrWhiteSpace(target.Database) || string.IsNullOrWhiteSpace(target.Language))
				return TargetGoneReason;

			// When the store can't be resolved or offers no browse surface, the target can't be
			// checked, so the method returns null and leaves undo available.
			var backend = ContractItemReads.Stores?.Resolve(target.Database);
			var browse = backend?.Browse;
			if (backend == null || browse == null)
				return null;

			ContentRef reference;
			// A positive version names one persisted version, which must still be describable;
			// zero or less means the current version, for which any existing version in the
			// language is enough.
			if (target.Version > 0)
			{
				VersionSelector selector;
				// If the store can't map the version number to a selector, the check is skipped
				// and null is returned, not the gone reason.
				try { selector = backend.Editable.SelectorForPersistedVersion(target.Version); }
				catch (Exception) { return null; }
				reference = new ContentRef(target.Database, itemId, target.Language, selector);
				if (browse.Describe(reference) == null)
					return TargetGoneReason;
			}
			else
			{
				reference = new ContentRef(target.Database, itemId, target.Language, VersionSelector.Current);
				// A null or empty version list for the locale means the language version no longer
				// exists.
				var metadata = browse.VersionsOf(reference, reference.Locale);
				if (metadata == null || metadata.Count == 0)
					return TargetGoneReason;
			}

			// Operations with no field id, such as renames or component edits, only need the item
			// version to exist.
			if (fieldId == null)
				return null;

			// An empty field id can never name a live field, so it is reported as gone without a
			// lookup.
			if (fieldId.Value == Guid.Empty)
				return FieldGoneReason;

			// Only names that ContentFieldNames accepts are read back; any other name passes
			// without a field check.
			if (string.IsNullOrWhiteSpace(fieldName) || !ContentFieldNames.IsContentField(fieldName))
				return null;

			// A null value is taken to mean the field is gone; any non-null value, even an empty
			// string, keeps undo available.
			return browse.FieldValueOf(reference, fieldName) != null ? null : FieldGoneReason;
		}

		/// <summary>
		/// When given, validateTarget replaces GetTargetUnavailableReason in the final
		/// current-state check; it receives the target and field id but not the field name.
		/// </summary>
		public static void PopulateUndoSupport(EditOperation op, Func<ItemDescriptor, Guid?, string> validateTarget = null)
		{
			if (op == null)
				return;

			// The verdict is reset first so that an earlier verdict on the same object doesn't
			// carry over; every check below can only turn undo off.
			op.UndoSupported = true;
			op.UndoNotSupportedReason = null;

			// Without a store name on the main item nothing can be looked up, so the row is kept
			// for audit only.
			if (string.IsNullOrWhiteSpace(op.MainItem?.Database))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Historical store provenance is unresolved; this operation is available for audit only.";
				return;
			}

			// When the composition history records that nothing was written, its NothingWritten
			// text becomes the reason.
			if (CompositionHistory.WroteNothing(op.CompositionHistory))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = op.CompositionHistory.NothingWritten;
				return;
			}

			// Contract rows skip the datasource-add, provider-copy and layout checks that follow;
			// the later checks still apply to them.
			var contractRow = ContractHistory.IsContractRow(op);
			if (!contractRow && op is AddComponentOperation historicalAdd && historicalAdd.HasDatasourceCreationIntent
				&& !EditService.HasDatasourceAddUndoAuthority(historicalAdd))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = !string.IsNullOrWhiteSpace(op.HistoryUnavailableReason)
					? op.HistoryUnavailableReason
					: "Undo is unavailable without provider-owned proof of the exact restored layout preimage and created-leaf deletion under its declared guarantee.";
				return;
			}

			var copyAcknowledged = false;
			if (!contractRow && EditService.ProviderCopyOf(op) is EditService.ProviderCopyWrite copyWrite)
			{
				// Only a component duplicate, or an operation that declares an expected layout
				// kind, counts as a copy tree that needs an acknowledged created set; other
				// provider copies pass through unchanged.
				var declaresCopyTree = op is DuplicateComponentsOperation
					|| !string.IsNullOrEmpty(op.ExpectedLayoutKind);
				if (declaresCopyTree)
				{
					// A null or empty Created list means the provider never confirmed the copy.
					// For example, a duplicate with no created entries fails with copyWrite.Made
					// in its reason.
					if (copyWrite.Created == null || copyWrite.Created.Count == 0)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: the " + copyWrite.Made + " component was never acknowledged.";
						return;
					}
					// An acknowledged copy is excused from the own-layout-layer capture check
					// below.
					copyAcknowledged = true;
				}
			}

			// An undo restores the variant's own layout layer as it stood before, so that
			// layer must have been captured.
			if (!contractRow && !copyAcknowledged && !string.IsNullOrEmpty(op.ExpectedLayoutKind)
				&& string.IsNullOrWhiteSpace(op.PreviousConditionalLayoutPayload))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Not undoable: the original own layout layer was not captured.";
				return;
			}

			// A reason recorded in the journal wins over every remaining check.
			if (!string.IsNullOrWhiteSpace(op.HistoryUnavailableReason))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = op.HistoryUnavailableReason;
				return;
			}

			// A receipt for a write that isn't a delete and has no revision blocks undo. The
			// exception is a contract row whose envelope already gives a reason;
			// PopulateContractRowUndoSupport then reports that reason, or the expiry message if
			// the window has passed.
			if (op.ContentWriteReceipt != null && !op.ContentWriteReceipt.Deleted &&
				string.IsNullOrWhiteSpace(op.ContentWriteReceipt.Revision)
				&& (!contractRow || string.IsNullOrWhiteSpace(op.ContractHistory?.UndoUnavailableReason)))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Not undoable: the saved operation has no reusable revision. "
					+ op.ContentWriteReceipt.RevisionUnavailableReason;
				return;
			}

			// An empty session id blocks undo for every operation type.
			if (op.SessionId == Guid.Empty)
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Not undoable: operation is not tied to an edit session.";
				return;
			}

			if (op is PublishItemOperation)
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Not undoable: publish operations cannot be reversed.";
				return;
			}

			// Contract rows return here without PopulateCurrentUndoSupport, so their envelope
			// alone decides.
			if (contractRow)
			{
				PopulateContractRowUndoSupport(op);
				return;
			}

			// The per-type checks set the flag but don't return, so PopulateCurrentUndoSupport
			// still runs; it exits at once if undo was already turned off.
			switch (op)
			{
				case DeleteItemsOperation del:
					// Either serialized items or a root backup is enough to restore the deleted
					// items.
					if (string.IsNullOrEmpty(del.SerializedItems)
						&& del.RootBackup == null)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: item snapshot was not captured at delete time.";
					}
					break;

				case RemoveVersionOperation rev:
					if (string.IsNullOrEmpty(rev.SerializedVersionData))
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: version snapshot was not captured at delete time.";
					}
					break;

				case MoveItemsOperation move:
					if (move.OriginalParentIds == null || move.OriginalParentIds.Count == 0)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: original parent information was not captured.";
					}
					break;

				case CopyItemsOperation copy:
					// A copy with a source coordinate is judged by EditService from its
					// created-graph evidence; a copy without one only needs its created item ids.
					if (copy.SourceCoordinate != null)
					{
						var copyUnavailable = EditService.CreatedGraphUndoUnavailableReason(copy);
						if (copyUnavailable != null)
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = copyUnavailable;
						}
					}
					else if (copy.CreatedItemIds == null || copy.CreatedItemIds.Count == 0)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: created item IDs were not captured.";
					}
					break;

				case CloneItemsOperation clone:
					if (clone.CreatedItemIds == null || clone.CreatedItemIds.Count == 0)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: created clone IDs were not captured.";
					}
					break;

				case CreateItemOperation create:
					// Creates with any created-graph evidence are judged by EditService alone and
					// skip the receipt test below.
					if (create.CreatedGraphReceipt != null || create.CreatedGraphPartialEvidence != null)
					{
						var undoUnavailable = EditService.CreatedGraphUndoUnavailableReason(create);
						if (undoUnavailable != null)
						{
							op.UndoSupported = false;
							op.UndoNotSupportedReason = undoUnavailable;
						}
						break;
					}
					var receipt = create.CreationReceipt;
					// A create is replayable only when it has a receipt and no partial evidence,
					// the requested, actual and receipted item ids all match, the receipt's parent
					// equals the requested parent, and the receipt names an expected revision. For
					// example, requested id A with ItemId B fails.
					var replayableCreate = receipt != null
						&& create.CreationPartialEvidence == null
						&& create.RequestedParentCoordinate != null
						&& create.RequestedItemId != Guid.Empty
						&& create.ItemId == create.RequestedItemId
						&& receipt.ParentCoordinate.Equals(create.RequestedParentCoordinate)
						&& receipt.CreatedCoordinate.Item.ItemId == create.RequestedItemId
						&& !string.IsNullOrWhiteSpace(receipt.ExpectedRevision);
					if (!replayableCreate)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = CreateIdentityUnavailableReason;
					}
					break;

				case RemoveComponentsOperation removedComponents:
					// This passes when there were no datasource deletes. Otherwise it needs one
					// history entry per delete, each with a root backup and a receipt confirming
					// Deleted. For example, 2 deletes with 2 entries, one of them lacking
					// RootBackup, fails.
					var hasExactBackups = !(removedComponents.DatasourceDeletes?.Count > 0)
						|| (removedComponents.DatasourceDeleteHistory != null
						&& removedComponents.DatasourceDeleteHistory.Count == removedComponents.DatasourceDeletes.Count
						&& !removedComponents.DatasourceDeleteHistory.Any(value => value?.RootBackup == null || value.DeleteReceipt?.Deleted != true));
					if (!hasExactBackups)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: exact datasource deletion backups and receipts were not acknowledged.";
					}
					break;

				case UploadMediaOperation upload:
					if (upload.ItemId == Guid.Empty)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: the store named no medium for this upload.";
					}
					// Without a recorded revision, a later change to the medium cannot be told apart.
					else if (string.IsNullOrWhiteSpace(upload.MediumRevision))
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: the store named no revision for the medium when it was made, "
							+ "so a change made to it since cannot be told apart; delete the medium instead. Nothing was deleted.";
					}
					break;

				case AddVersionOperation addVersion:
					// Both the item id and a positive new version are needed to locate the version
					// the operation added.
					if (addVersion.ItemId == Guid.Empty || addVersion.NewVersion <= 0)
					{
						op.UndoSupported = false;
						op.UndoNotSupportedReason = "Not undoable: created version information was not captured.";
					}
					break;
			}

			PopulateCurrentUndoSupport(op, validateTarget);
		}

		/// <summary>
		/// The order of checks matters: expiry is reported before any envelope reason, and an undo
		/// token is the only way to stay undoable. A null envelope leaves the current verdict
		/// unchanged.
		/// </summary>
		internal static void PopulateContractRowUndoSupport(EditOperation op)
		{
			var envelope = op?.ContractHistory;
			if (envelope == null)
				return;
			if (envelope.UndoExpired)
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Not undoable: the undo window for this change has passed.";
				return;
			}
			if (!string.IsNullOrWhiteSpace(envelope.UndoUnavailableReason))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = envelope.UndoUnavailableReason;
				return;
			}
			if (!string.IsNullOrWhiteSpace(envelope.UndoToken))
				return;
			op.UndoSupported = false;
			op.UndoNotSupportedReason = "Not undoable: the backend that made this change offered no undo for it.";
		}

		public static void PopulateCurrentUndoSupport(
			EditOperation op,
			Func<ItemDescriptor, Guid?, string> validateTarget = null)
		{
			// Returns at once for a null operation or one already marked not undoable, so this
			// method never turns undo back on.
			if (op == null || !op.UndoSupported)
				return;
			if (string.IsNullOrWhiteSpace(op.MainItem?.Database))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Historical store provenance is unresolved; this operation is available for audit only.";
				return;
			}

			// An operation already undone keeps its verdict and its target isn't rechecked.
			if (op.Undone)
				return;

			// Contract rows only recheck expiry and the envelope reason here; a missing undo token
			// is not rechecked.
			if (ContractHistory.IsContractRow(op))
			{
				var envelope = op.ContractHistory;
				if (envelope.UndoExpired)
				{
					op.UndoSupported = false;
					op.UndoNotSupportedReason = "Not undoable: the undo window for this change has passed.";
				}
				else if (!string.IsNullOrWhiteSpace(envelope.UndoUnavailableReason))
				{
					op.UndoSupported = false;
					op.UndoNotSupportedReason = envelope.UndoUnavailableReason;
				}
				return;
			}

			ItemDescriptor target = null;
			Guid? fieldId = null;
			string fieldName = null;

			// Field, rename, template and add-version operations build a descriptor for the item
			// they touched, and the listed component types use the main item. Any other type
			// returns without a current-state check.
			switch (op)
			{
				case EditFieldOperation field:
					target = new ItemDescriptor(field.ItemId, op.MainItem?.Language, op.MainItem?.Version ?? 0);
					fieldId = field.FieldId;
					fieldName = field.FieldName;
					break;
				case RenameItemOperation rename:
					target = new ItemDescriptor(rename.ItemId, op.MainItem?.Language, op.MainItem?.Version ?? 0);
					break;
				case ChangeTemplateOperation tpl:
					target = new ItemDescriptor(tpl.ItemId, op.MainItem?.Language, op.MainItem?.Version ?? 0)
					{
						Database = op.MainItem?.Database
					};
					break;
				case AddVersionOperation addVersion:
					// Add-version targets the version it created, so the later check asks whether
					// that version still exists.
					target = new ItemDescriptor(addVersion.ItemId, addVersion.Item?.Language, addVersion.NewVersion)
					{
						Database = addVersion.Item?.Database
					};
					break;
				default:
					switch (op.Type)
					{
						case "add-component":
						case "duplicate-components":
						case "paste-components":
						case "remove-component":
						case "rename-component":
						case "convert-component":
						case "move-component":
						case "link-component":
						case "update-rendering-parameters":
						case "update-rendering-rules":
							target = op.MainItem;
							break;
						default:
							return;
					}
					break;
			}
			// A failed coordinate lookup only blocks undo when a recorded or expected coordinate
			// exists; with neither, the descriptor built above is used as is.
			if (!HistoryTargetCoordinates.TryGet(op, out var coordinate)
				&& (op.RecordedTargetCoordinate != null || op.ExpectedCoordinate != null))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Historical target coordinates do not agree.";
				return;
			}
			// A captured coordinate must name the same item as the descriptor; it then replaces
			// the descriptor, so store, locale and version come from the coordinate.
			if (coordinate != null && target != null)
			{
				if (!target.TryGetId(out var expectedTargetId) || expectedTargetId != coordinate.Item.ItemId)
				{
					op.UndoSupported = false;
					op.UndoNotSupportedReason = "Historical target identity does not match its captured coordinate.";
					return;
				}
				target = new ItemDescriptor(coordinate.Item.ItemId, coordinate.Locale, coordinate.Version)
				{
					Database = coordinate.Item.StoreId
				};
			}
			// This runs after the coordinate swap, so a coordinate's store id can supply a store
			// the descriptor lacked.
			if (target != null && string.IsNullOrWhiteSpace(target.Database))
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = "Historical target store provenance is unresolved; this operation is available for audit only.";
				return;
			}

			// A custom validator is not given the field name, so the content-field test applies
			// only on the default path.
			var reason = validateTarget != null
				? validateTarget(target, fieldId)
				: GetTargetUnavailableReason(target, fieldId, fieldName);
			if (reason != null)
			{
				op.UndoSupported = false;
				op.UndoNotSupportedReason = reason;
			}
		}
	}
}
