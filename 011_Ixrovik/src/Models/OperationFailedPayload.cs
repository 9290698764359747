#nullable disable
using System;
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>operationFailed</c> SignalR event.
/// <see cref="PublicationMoves"/> carries the publication moves of the
/// failed operation.
/// </summary>
[PreserveNames]
public class OperationFailedPayload
{
    public string OperationId { get; set; }
    public Guid SessionId { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string ExecutionStatus { get; set; }
    /// <summary>
    /// ErrorMessage holds the failure, separate from the StatusMessage display text.
    /// </summary>
    public string ErrorMessage { get; set; }
    public string StatusMessage { get; set; }
    public DateTime? ExecutionCompleted { get; set; }
    public ItemDescriptor MainItem { get; set; }
    public bool? CanUndo { get; set; }
    /// <summary>
    /// May be null when there were no publication moves.
    /// </summary>
    public List<PublishedRevisionMove> PublicationMoves { get; set; }
}
