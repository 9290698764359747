/*
 * Reports the final state of an operation, keyed by its string id and session Guid, with type,
 * title, status, progress and main item.
 */
#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>operationCompleted</c> SignalR event.
/// </summary>
[PreserveNames]
public class OperationCompletedPayload
{
    public string OperationId { get; set; }
    public Guid SessionId { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string ExecutionStatus { get; set; }
    public int Progress { get; set; }
    public string StatusMessage { get; set; }
    public DateTime? ExecutionCompleted { get; set; }
    public ItemDescriptor MainItem { get; set; }
    /// <summary>
    /// Nullable flags, so null leaves the undo, redo and undone state unstated rather than false.
    /// </summary>
    public bool? CanUndo { get; set; }
    public bool? CanRedo { get; set; }
    public bool? Undone { get; set; }
}
