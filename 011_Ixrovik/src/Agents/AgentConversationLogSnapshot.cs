/*
 * Plain data holders for the state of an agent's message log: a status and message, message
 * counts, a summary of the last assistant message, and the tool calls still unresolved, each
 * identified by function name, tool call id and owning message id.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Agents;

public sealed class AgentConversationLogSnapshot
{
    public string Status { get; set; }
    public string StatusMessage { get; set; }
    public int MessageCount { get; set; }
    public int AssistantMessageCount { get; set; }
    public int IncompleteAssistantMessageCount { get; set; }
    public int UnresolvedToolCallCount { get; set; }
    public AgentConversationLogLastMessage LastAssistantMessage { get; set; }
    /// <summary>
    /// Get-only and initialized empty, so callers add entries to this list instead of replacing it.
    /// </summary>
    public List<(string FunctionName, string ToolCallId, Guid MessageId)> UnresolvedToolCalls { get; } = new();
}

public sealed class AgentConversationLogLastMessage
{
    public Guid Id { get; set; }
    public int MessageIndex { get; set; }
    public bool IsCompleted { get; set; }
    public int ContentLength { get; set; }
    public string ContentHead { get; set; }
    public int ToolCallCount { get; set; }
    public int UnresolvedToolCallCount { get; set; }
}
