using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Owns the authorize/approve/execute loop for LLM-requested tool calls,
/// including the HITL approval flow and structured-output finalization.
/// </summary>
public interface IToolCallProcessor
{
    /// <summary>
    /// Processes tool calls from an LLM response: authorizes, requests approval
    /// (suspending the managed loop when limits require), executes approved calls,
    /// handles structured output, and continues the conversation in a managed loop
    /// until complete or HITL approval is required.
    ///
    /// <para>
    /// Returns <c>true</c> when a HITL/limit approval is pending and the managed loop
    /// has been suspended. <c>EditorAPI.Execute</c> MUST NOT generate its own
    /// "awaiting approval" notification in that case — this method already sent the
    /// correct one (with the approval ID). Sending a second notification with no
    /// helpMessageId makes the frontend show a Wait button but no Cancel button,
    /// leaving the user with no escape from the approval dialog.
    /// </para>
    ///
    /// Extracted from the method previously embedded in EditorAPI.call.cs.
    /// </summary>
    Task<bool> ProcessToolCallsAsync(
        Guid agentId,
        List<ToolCall> toolCalls,
        List<ChatMessage> allMessages,
        List<ChatMessage> newMessages,
        ChatMessage responseMessage,
        EditFunctions functions,
        FunctionCallContext functionCallContext,
        Func<EditorAiResponse, Task> callback,
        List<Task> longRunningTasks,
        CostTracker costTracker,
        Guid? persistedMessageId = null,
        string userId = null);

    /// <summary>
    /// Revalidates restart-sensitive facts before a persisted HITL approval may run.
    /// The database response remains the approval-decision authority; the runtime
    /// function and request facts remain revalidated against their durable state.
    /// </summary>
    Task<IReadOnlyList<AgentToolCall>> ValidatePersistedToolCallsForResumeAsync(
        IEnumerable<AgentToolCall> pendingToolCalls,
        FunctionCallContext functionCallContext,
        Func<EditorAiResponse, Task> callback = null);

    /// <summary>
    /// Executes a persisted complete approval set through the same executor and
    /// result/continuation/HITL path used by live approvals. Removes the durable
    /// snapshot before calls run; a later unexpected stop fails closed if a
    /// potentially effectful call lacks a durable result row.
    /// </summary>
    Task ExecuteApprovedToolCallsAsync(
        IEnumerable<AgentToolCall> approvedToolCalls,
        EditFunctions functions,
        FunctionCallContext functionCallContext,
        Func<EditorAiResponse, Task> callback = null);
}
