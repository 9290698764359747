using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Ixrovik.Agents.Function;
using Ixrovik.Ai;
using Ixrovik.Ai.Apis;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Clients.OpenAi;
using Ixrovik.Ai.Functions;
using Ixrovik.Ai.History;
using Ixrovik.Ai.Jobs.FullMigration;
using Ixrovik.Ai.Jobs.IncrementalMigration;
using Ixrovik.Ai.Models;
using Ixrovik.Ai.Mse;
using Ixrovik.Ai.Tools;
using Ixrovik.Data.Models;
using Ixrovik.Data.Repositories;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Sitecore.Templates._Ai;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Links;
using Sitecore.Resources;
using Sitecore.SecurityModel;
using Control = System.Web.UI.Control;
using Literal = Sitecore.Web.UI.WebControls.Literal;
using Button = Sitecore.Web.UI.WebControls.Button;
using Ixrovik.Ai.Skillz;
using Ixrovik.Jobs.FullMigration;
using Ixrovik.Jobs.IncrementalMigration;
using Ixrovik.Search;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Lightweight in-memory approval storage for EditorAi mode
    /// </summary>
    public class InMemoryApproval
    {
        public string ToolCallId { get; set; }
        public string ApprovedBy { get; set; }
        /// <summary>
        /// ApprovedAt is not nullable and reads DateTime.MinValue until set, unlike RejectedAt,
        /// which stays null.
        /// </summary>
        public DateTime ApprovedAt { get; set; }
        public bool IsApproved { get; set; }
        public string RejectedReason { get; set; }
        public string RejectedBy { get; set; }
        public DateTime? RejectedAt { get; set; }
    }

    public class CostTracker
    {
        /// <summary>
        /// All totals start at zero. Nothing here keeps TotalCost or TotalTokens in step with the
        /// parts, so whoever updates a part must update the total too.
        /// </summary>
        public decimal TotalCost { get; set; } = 0;
        public decimal InputCost { get; set; } = 0;
        public decimal OutputCost { get; set; } = 0;
        public decimal CachedCost { get; set; } = 0;
        public decimal CacheWriteCost { get; set; } = 0;
        public decimal ImageCost { get; set; } = 0;

        public int TotalTokens { get; set; } = 0;
        public int InputTokens { get; set; } = 0;
        public int OutputTokens { get; set; } = 0;
        public int CachedTokens { get; set; } = 0;
        public int CacheWriteTokens { get; set; } = 0;
        public int ImageCount { get; set; } = 0;
    }

    /// <summary>
    /// Identity resolved for agent execution and tool dispatch.
    /// </summary>
    public sealed class ExecutionIdentity
    {
        public string UserId { get; }

        public string UserDisplayName { get; }

        public string SitecoreUserName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    return null;
                }

                // A name that already contains a backslash is taken as domain-qualified and kept
                // as is; otherwise the "sitecore" domain is prefixed, so "jdoe" becomes
                // "sitecore\jdoe" and "extranet\jdoe" stays unchanged. A null or whitespace UserId
                // gives null.
                return UserId.Contains("\\")
                    ? UserId
                    : $"sitecore\\{UserId}";
            }
        }

        /// <summary>
        /// Values are stored exactly as passed, with no trimming; the resolver methods are what
        /// normalise them.
        /// </summary>
        public ExecutionIdentity(string userId, string userDisplayName)
        {
            UserId= userId;
            UserDisplayName= userDisplayName;
        }
    }

    /// <summary>
    /// Resolves and normalises identity for agent execution and tool calls.
    /// </summary>
    public static class ExecutionIdentityResolver
    {
        /// <summary>
        /// Whitespace-only input becomes null rather than an empty string, so callers can test for
        /// a missing user with one IsNullOrWhiteSpace check.
        /// </summary>
        public static string NormalizeUserId(string userId)
        {
            return string.IsNullOrWhiteSpace(userId)
                ? null
                : userId.Trim();
        }

        public static string NormalizeUserDisplayName(string userDisplayName, string fallbackUserId = null)
        {
            var normalizedDisplayName = string.IsNullOrWhiteSpace(userDisplayName)
                ? null
                : userDisplayName.Trim();

            // The display name falls back to the trimmed user id, so ("  ", " jdoe ") gives
            // "jdoe". It is null only when both are blank.
            return normalizedDisplayName ?? NormalizeUserId(fallbackUserId);
        }

        public static ExecutionIdentity ResolveProjectExecutionIdentity(
            string projectExecutionUserId,
            string projectExecutionUserDisplayName,
            string fallbackUserId,
            string fallbackUserDisplayName)
        {
            var normalizedProjectUserId = NormalizeUserId(projectExecutionUserId);
            // The project user wins whenever it is set, and its display name is never taken from
            // the fallback pair.
            if (!string.IsNullOrWhiteSpace(normalizedProjectUserId))
            {
                return new ExecutionIdentity(
                    normalizedProjectUserId,
                    NormalizeUserDisplayName(projectExecutionUserDisplayName, normalizedProjectUserId));
            }

            var normalizedFallbackUserId = NormalizeUserId(fallbackUserId);
            // This always returns an identity object, even when the fallback id is blank, in which
            // case UserId and the display name are null.
            return new ExecutionIdentity(
                normalizedFallbackUserId,
                NormalizeUserDisplayName(fallbackUserDisplayName, normalizedFallbackUserId));
        }

        public static ExecutionIdentity ResolveToolExecutionIdentity(
            string impersonatedUserName,
            string agentUserId,
            string agentUserDisplayName,
            string sessionUserName,
            string sessionUserDisplayName)
        {
            // Precedence is impersonated user, then agent user, then session user.
            var normalizedImpersonatedUserName = NormalizeUserId(impersonatedUserName);
            if (!string.IsNullOrWhiteSpace(normalizedImpersonatedUserName))
            {
                // An impersonated name is used as both id and display name, and
                // agentUserDisplayName is ignored in this case.
                return new ExecutionIdentity(normalizedImpersonatedUserName, normalizedImpersonatedUserName);
            }

            var normalizedAgentUserId = NormalizeUserId(agentUserId);
            if (!string.IsNullOrWhiteSpace(normalizedAgentUserId))
            {
                return new ExecutionIdentity(
                    normalizedAgentUserId,
                    NormalizeUserDisplayName(agentUserDisplayName, normalizedAgentUserId));
            }

            var normalizedSessionUserId = NormalizeUserId(sessionUserName);
            return new ExecutionIdentity(
                normalizedSessionUserId,
                NormalizeUserDisplayName(sessionUserDisplayName, normalizedSessionUserId));
        }
    }

    public partial class AgentRunner
    {
        /// <summary>
        /// Resume execution of an agent that was paused during tool call execution
        /// This is called after a tool call result has been marked as executed
        /// </summary>
        /// <param name="agent">The agent being resumed</param>
        /// <param name="profile">The agent profile</param>
        /// <param name="aiModel">The AI model to use</param>
        /// <param name="context">Execution context</param>
        /// <param name="callback">Optional callback for streaming responses</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public async Task ResumeExecutionAsync(
            Agent agent,
            AgentProfile profile,
            AiModel aiModel,
            AgentExecutionContext context,
            Func<EditorAiResponse,Task> callback,
            CancellationToken cancellationToken)
        {
            if (agent == null) throw new ArgumentNullException(nameof(agent));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (aiModel == null) throw new ArgumentNullException(nameof(aiModel));
            if (context == null) throw new ArgumentNullException(nameof(context));

            _traceLog.Info($"[RESUME] Starting resume for agent {agent.Id}");

            // Store agent.Id before reloading (in case we need it later and agent becomes null)
            var agentId = agent.Id;

            // First, execute any APPROVED but not yet executed tool calls
            // This happens when a tool call was approved and Resume was called before ExecuteAsync could process it
            var approvedToolCalls = await _agentRepository.GetPendingApprovedToolCallsAsync(agentId);
            _traceLog.Info($"[RESUME] Found {approvedToolCalls.Count} approved but not yet executed tool calls");

            if (approvedToolCalls.Any())
            {
                // Load available tools for this mode
                var availableTools = await GetToolsForModeAsync(profile, context.Mode, agent);
                var functions = _agentFunctionsFactory.Create(availableTools, _inMemoryApprovalService);
                // The edit session is null when EditSessions is not registered or no session
                // exists for this id. The call context is built either way.
                var editSession = global::Sitecore.DependencyInjection.ServiceLocator.ServiceProvider.GetService<EditSessions>()
                    ?.GetSessionIfExists(context.SessionId);
                var toolCallContext = AgentFunctionCallContext.Create(
                    agent,
                    context,
                    editSession,
                    streamCallback: async msg =>
                    {
                        // The callback is optional, so streamed messages are dropped when none was
                        // given.
                        if (callback != null)
                        {
                            await callback(converter.Convert(msg));
                        }
                    });

                // Execute each approved tool call
                foreach (var toolCall in approvedToolCalls)
                {
                    try
                    {
                        _traceLog.Info($"[RESUME] Executing approved tool call {toolCall.ToolCallId}: {toolCall.FunctionName}");

                        var chatFunctionCall = new FunctionCall
                        {
                            Name = toolCall.FunctionName,
                            Arguments = toolCall.FunctionArguments,
                            ThoughtSignature = toolCall.ThoughtSignature
                        };

                        if (toolCallContext != null)
                        {
                            // Lets the function being run see which stored tool call it belongs
                            // to.
                            toolCallContext.CurrentToolCall = toolCall;
                        }

                        // approved: true is passed because every call in this list has already
                        // been approved by a user.
                        var toolCallResult = await functions.ExecuteFunction(
                            chatFunctionCall,
                            toolCall.ToolCallId,
                            approved: true,
                            context: toolCallContext);

                        // A null result is turned into an error result so the steps below can read
                        // it without null checks, and it is stored as a failure.
                        toolCallResult ??= new ToolCallResult { Error = "Function returned null result" };

                        // Json is preferred. Otherwise a plain Message is wrapped as a
                        // MessageResult JSON object, and with neither the stored result is null.
                        var result = toolCallResult.Json
                            ?? (toolCallResult.Message != null
                                ? JsonConvert.SerializeObject(new MessageResult { Message = toolCallResult.Message })
                                : null);
                        var richContent = ToolResultContentSerializer.Serialize(toolCallResult.ModelContent);

                        if (toolCallContext != null)
                        {
                            toolCallContext.CurrentToolCall = null;
                        }

                        // Success, error and the catch path all set executed: true. A result and
                        // an error can both be stored for the same call.
                        await _agentRepository.UpdateToolCallAsync(
                            toolCall.MessageId,
                            toolCall.ToolCallId,
                            result,
                            toolCallResult.Error,
                            executed: true);

                        // Rich content is written in a separate step after the main update, and
                        // only when the serializer produced non-blank text.
                        if (!string.IsNullOrWhiteSpace(richContent))
                        {
                            await _agentRepository.SaveToolCallRichContentAsync(
                                toolCall.MessageId,
                                toolCall.ToolCallId,
                                richContent);
                        }

                        if (callback != null)
                        {
                            await callback(new EditorAiResponse
                            {
                                State = "thinking",
                                ToolResult = new ToolResultInfo
                                {
                                    ToolCallId = toolCall.ToolCallId,
                                    MessageId = toolCall.MessageId,
                                    Result = toolCallResult.Error == null ? result : null,
                                    RichContent = richContent,
                                    Error = toolCallResult.Error,
                                    FunctionArguments = toolCall.FunctionArguments,
                                    DisplayName = toolCall.FunctionName,
                                    FunctionName = toolCall.FunctionName
                                }
                            });
                        }

                        _traceLog.Info($"[RESUME] Completed execution of tool call {toolCall.ToolCallId}");
                    }
                    catch (Exception ex)
                    {
                        // One failing call does not stop the others. An exception thrown by the
                        // update below is not caught and ends the resume.
                        _traceLog.Error($"[RESUME] Failed executing tool call {toolCall.ToolCallId}: {ex.Message}", ex);

                        // Store the error but continue with other tool calls
                        await _agentRepository.UpdateToolCallAsync(
                            toolCall.MessageId,
                            toolCall.ToolCallId,
                            result: null,
                            error: ex.Message,
                            executed: true);
                    }
                }
            }

            // Now check if there are still unapproved tool calls for this agent
            var pendingToolCalls = await _agentRepository.GetUnapprovedToolCallsAsync(agentId);
            // This check runs after the approved calls are executed. Rejected calls do not count
            // as pending here.
            _traceLog.Info($"[RESUME] Found {pendingToolCalls.Count} unapproved tool calls still pending");

            if (pendingToolCalls.Any())
            {
                // There are still tool calls waiting for approval
                // Don't resume execution yet
                _traceLog.Info($"[RESUME] Agent {agentId} still has unapproved tool calls - not resuming tool calling loop");

                if (callback != null)
                {
                    // The agent status is not changed on this path. The client gets only a waiting
                    // notice with an empty message list.
                    await callback(new EditorAiResponse
                    {
                        State = "WaitingForApproval",
                        Messages = new List<ChatMessage>()
                    });
                }
            }
            else
            {
                // All tool calls have been approved and executed (or rejected)
                // Now we need to resume the tool calling loop to let the AI continue
                _traceLog.Info("[RESUME] All tool calls resolved (approved/rejected)");

                // Reload agent to check current state
                agent = await _agentRepository.GetAgentAsync(agentId, false, true);
                // The agent is re-read because the tool calls just executed may have changed its
                // state. It can be null, hence the null-conditional status checks below.
                await RefreshProjectPropertiesContextAsync(agent);
                _traceLog.Info($"[RESUME] Reloaded agent {agentId}, current status: {agent?.Status}");

                // Check if we should continue tool calling loop
                // Continue if:
                // 1. We just executed some approved tool calls, OR
                // 2. Agent was in WaitingForApproval state (approvals were resolved), OR
                // 3. Agent was at CostLimitReached and we're continuing to complete the response
                var shouldContinue = false;

                if (approvedToolCalls.Any())
                {
                    // Any executed approved call counts, including ones that failed, so the model
                    // can see the error.
                    shouldContinue = true;
                }
                else if (agent?.Status == AgentChatStatus.WaitingForApproval)
                {
                    // No approved tool calls but agent was in approval state
                    // This could mean all tools were rejected - we should continue to let the AI process the rejection
                    shouldContinue = true;
                    _traceLog.Info("[RESUME] No approved tool calls executed, but agent was waiting for approval - continuing execution to process rejections");
                }
                else if (agent?.Status == AgentChatStatus.CostLimitReached)
                {
                    // Agent was interrupted due to cost limit, check if we have pending work to complete
                    // Use direct repository query to check if there are any tool calls awaiting response
                    var hasPendingWork = await _agentRepository.HasExecutedToolCallsAwaitingResponseAsync(agentId);

                    // Without executed tool results waiting for a model reply, there is nothing to
                    // continue after a cost-limit stop.
                    if (hasPendingWork)
                    {
                        shouldContinue = true;
                        _traceLog.Info("[RESUME] Agent was at cost limit and has executed tool calls awaiting response - continuing execution");
                    }
                    else
                    {
                        // No pending work - agent can be marked as completed
                        // The agent has already used the allocated cost, so we should mark it as done
                        _traceLog.Info("[RESUME] Agent was at cost limit but has no pending work - updating status to Completed");

                        // Only update status if not closed
                        if (!string.IsNullOrEmpty(context.UserId))
                        {
                            // The status is read fresh right before writing so that a Closed agent
                            // is never moved to Completed.
                            var currentAgent = await _agentRepository.GetAgentAsync(agentId);
                            if (currentAgent?.Status != AgentChatStatus.Closed)
                            {
                                await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
                                await SendAgentStatusNotificationAsync(agentId, "Completed", context.UserId);
                            }
                        }
                    }
                }
                else
                {
                    _traceLog.Info("[RESUME] No tool calls were executed - agent appears to be already complete");

                    // Only check/update status if there's a userId and agent isn't already completed
                    if (agent?.Status != AgentChatStatus.Completed && !string.IsNullOrEmpty(context.UserId))
                    {
                        // Only update status if not closed
                        if (agent?.Status != AgentChatStatus.Closed)
                        {
                            // The status is only written when the context has a UserId. Without
                            // one the agent keeps its current status.
                            await _agentRepository.UpdateAgentStatusAsync(agentId, AgentChatStatus.Completed);
                            await SendAgentStatusNotificationAsync(agentId, "Completed", context.UserId);
                        }
                    }
                }

                if (shouldContinue)
                {
                    // Check whether the todo list still has open items
                    var todoList = GetTodoListFromContext(agent);
                    // An item is open unless its status is exactly "completed" or "cancelled"
                    // (case-sensitive). A missing list or item collection counts as no remaining
                    // work.
                    var hasRemainingWork = todoList?.Items?.Any(item =>
                        item.Status != "completed" && item.Status != "cancelled") == true;

                    // Check if we're in managed todo mode
                    if (hasRemainingWork && IsManagedTodoEnabled(profile))
                    {
                        _traceLog.Info("[RESUME] Resuming in managed todo mode");
                        // Resume managed todo execution
                        await ExecuteManagedTodoModeAsync(agent, profile, aiModel, context, callback, cancellationToken);
                    }
                    else
                    {
                        _traceLog.Info($"[RESUME] Calling ExecuteAsync with null prompt to continue agent execution");
                        // A null prompt continues from the stored conversation without adding a
                        // new user message. The cancellation token is first observed from here on,
                        // because the approved-call loop above does not check it.
                        await ExecuteAsync(agent, profile, aiModel, context, null, callback, cancellationToken);
                        _traceLog.Info($"[RESUME] ExecuteAsync returned for agent {agentId}");
                    }
                }
            }
        }
    }
}
