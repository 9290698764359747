/*
 * Projects an edit operation into a small realtime notice carrying its id, type, date, session,
 * status, progress and undone flag. Of copies these fields, but passes MainItem through
 * PersonStoreFrames.Identity instead of copying it directly. The notice acts as its own identity
 * frame, scoped to the main item's store.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Realtime;
using Ixrovik.Serialization;
using Ixrovik.Utils;

namespace Ixrovik.Operations;

/// Realtime notice projected from a committed edit operation.
[PreserveNames]
public sealed class EditOperationNotice : IRealtimeIdentityFrame
{
	public string Id { get; set; }
	public string Type { get; set; }
	public DateTime Date { get; set; }
	public Guid SessionId { get; set; }
	public ItemDescriptor MainItem { get; set; }
	public string ExecutionStatus { get; set; }
	public DateTime? ExecutionCompleted { get; set; }
	public int? Progress { get; set; }
	public bool Undone { get; set; }

	/// <summary>
	/// Constant: every notice reports Withheld as true.
	/// </summary>
	public bool Withheld => true;

	// Frame scope: the store of the edit's main item.
	IEnumerable<string> IRealtimeIdentityFrame.FrameStores => new[] { MainItem?.Database };
	object IRealtimeIdentityFrame.IdentityFrame() => this;

	public static EditOperationNotice Of(EditOperation operation)
	{
		// A null operation yields a null notice.
		return operation == null ? null : new EditOperationNotice
		{
			Id = operation.Id,
			Type = operation.Type,
			Date = operation.Date,
			SessionId = operation.SessionId,
			MainItem = PersonStoreFrames.Identity(operation.MainItem),
			ExecutionStatus = operation.ExecutionStatus,
			ExecutionCompleted = operation.ExecutionCompleted,
			Progress = operation.Progress,
			Undone = operation.Undone
		};
	}
}
