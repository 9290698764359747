/*
 * Reports interim progress of an operation by id and session, with progress as an int.
 */
#nullable disable
using System;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>operationProgress</c> SignalR event.
/// </summary>
[PreserveNames]
public class OperationProgressPayload
{
    public string OperationId { get; set; }
    public Guid SessionId { get; set; }
    public int Progress { get; set; }
    public string StatusMessage { get; set; }
    /// <summary>
    /// Nullable position and total, such as 3 of 10; either may be left null.
    /// </summary>
    public int? CurrentItem { get; set; }
    public int? TotalItems { get; set; }
    public DateTime? Timestamp { get; set; }
    public bool? CanUndo { get; set; }
    public bool? CanRedo { get; set; }
}
