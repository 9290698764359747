/*
 * Announces an operation's start with the same id, session, type, title and status fields that the
 * completion payload carries.
 */
#nullable disable
using System;
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>
/// Payload of the <c>operationStarted</c> SignalR event.
/// </summary>
[PreserveNames]
public class OperationStartedPayload
{
    public string OperationId { get; set; }
    public Guid SessionId { get; set; }
    public string Type { get; set; }
    public string Title { get; set; }
    public string ExecutionStatus { get; set; }
    public int Progress { get; set; }
    public string StatusMessage { get; set; }
    /// <summary>
    /// Both times are nullable, so each may be left null independently.
    /// </summary>
    public DateTime? Timestamp { get; set; }
    public DateTime? ExecutionStarted { get; set; }
    public ItemDescriptor MainItem { get; set; }
    public bool? CanUndo { get; set; }
    public bool? CanRedo { get; set; }
}
