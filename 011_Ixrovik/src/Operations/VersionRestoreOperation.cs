/*
 * Records a succeeded version restore as a completed edit operation that cannot be undone or
 * redone. Of checks its inputs and refuses any restore whose outcome is not Succeeded. It then
 * copies the restore result's field changes, name change and saved time into the record, with
 * VersionRestoreFieldChange as the stored shape of each field change. ReasonFor turns the result's
 * ReplacedDraftKept into the text used as both the history-unavailable reason and the undo
 * refusal.
 */
namespace Ixrovik.Operations;

using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Revisions;

public class VersionRestoreFieldChange
{
	public string? FieldId { get; set; }
	public string? FieldName { get; set; }
	public string? OldValue { get; set; }
	public string? Value { get; set; }
}

public class VersionRestoreOperation : EditOperation, IPromoteItemId
{
	public const string OperationType = "restore-version";

	public const string NotUndoableReason = "Not undoable: a restored version is undone by restoring another version.";

	public const string KeptDraftReason = "Not undoable: a restored version is undone by restoring another version (the content source keeps the replaced draft as one).";

	public const string ReplacedDraftReason = "Not undoable: the content source kept no version of the draft this restore replaced, so its changes cannot be restored.";

	/// <summary>
	/// true gives KeptDraftReason, false gives ReplacedDraftReason, and null gives the general
	/// NotUndoableReason.
	/// </summary>
	public static string ReasonFor(bool? replacedDraftKept) => replacedDraftKept == true
		? KeptDraftReason
		: replacedDraftKept == false ? ReplacedDraftReason : NotUndoableReason;

	/// <summary>
	/// Copied from the restore result; the same value picks both reason texts through ReasonFor.
	/// </summary>
	public bool? ReplacedDraftKept { get; set; }

	[DbIgnore]
	public Guid ItemId { get; set; }

	public string? VersionId { get; set; }

	public DateTime? VersionSavedAt { get; set; }

	public string? Source { get; set; }

	/// <summary>
	/// False when the restore result carried no change list, so an empty Changes list can be told
	/// apart from changes that were not reported.
	/// </summary>
	public bool ChangesKnown { get; set; }

	public List<VersionRestoreFieldChange> Changes { get; set; } = new();

	public bool NameChanged { get; set; }

	public string? OldName { get; set; }

	public string? NewName { get; set; }

	public static VersionRestoreOperation Of(ContentItemDescriptor item, ContentEditCoordinate coordinate, User user,
		Guid sessionId, string versionId, VersionRestoreResult restored, string source, DateTime utcNow)
	{
		if (item == null)
		{
			throw new ArgumentNullException(nameof(item));
		}

		if (coordinate == null)
		{
			throw new ArgumentNullException(nameof(coordinate));
		}

		if (user == null)
		{
			throw new ArgumentNullException(nameof(user));
		}

		if (string.IsNullOrWhiteSpace(versionId))
		{
			throw new ArgumentException("Name the restored version.", nameof(versionId));
		}

		if (restored == null)
		{
			throw new ArgumentNullException(nameof(restored));
		}

		if (restored.Outcome is not MutationOutcome.Succeeded)
		{
			throw new ArgumentException("Only a restore that succeeded is recorded.", nameof(restored));
		}

		var main = ItemDescriptors.From(item);
		// The title falls back from DisplayName to Name, and to the item id in hyphenated "D" form
		// when both are blank.
		var name = string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName;
		// VersionSavedAt takes the UtcDateTime of the result's offset time, and a null change list
		// becomes an empty Changes list with ChangesKnown false.
		return new VersionRestoreOperation
		{
			Type = OperationType,
			SessionId = sessionId,
			User = user,
			Date = utcNow,
			ItemId = item.Id,
			MainItem = main,
			MainItemPath = item.Path,
			Title = "Restored a version of " + (string.IsNullOrWhiteSpace(name) ? item.Id.ToString("D") : name),
			RecordedTargetCoordinate = coordinate,
			HistoryUnavailableReason = ReasonFor(restored.ReplacedDraftKept),
			UndoSupported = false,
			UndoNotSupportedReason = ReasonFor(restored.ReplacedDraftKept),
			ReplacedDraftKept = restored.ReplacedDraftKept,
			CanUndo = false,
			CanRedo = false,
			ExecutionStatus = "completed",
			VersionId = versionId,
			VersionSavedAt = restored.VersionSavedAt?.UtcDateTime,
			Source = source,
			ChangesKnown = restored.Changes != null,
			Changes = (restored.Changes ?? Array.Empty<VersionRestoreChange>())
				.Select(change => new VersionRestoreFieldChange
				{
					FieldId = change.FieldId,
					FieldName = change.Name,
					OldValue = change.Before,
					Value = change.After
				}).ToList(),
			NameChanged = restored.NameChange != null,
			OldName = restored.NameChange?.Before,
			NewName = restored.NameChange?.After
		};
	}
}
