/*
 * Declares two tool-call entry points for an agent run. The first processes tool calls from a
 * model response against the shared message lists, callback, cost tracker and task list. The
 * second runs tool calls that were already approved.
 */
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai;

public interface IToolCallProcessor
{
    /// <summary>
    /// persistedMessageId and userId are optional and stay null unless given.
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
        Ixrovik.Agents.CostTracker costTracker,
        Guid? persistedMessageId = null,
        string userId = null);

    Task ExecuteApprovedToolCallsAsync(
        IEnumerable<AgentToolCall> approvedToolCalls,
        EditFunctions functions,
        FunctionCallContext functionCallContext,
        Func<EditorAiResponse, Task> callback = null);
}
