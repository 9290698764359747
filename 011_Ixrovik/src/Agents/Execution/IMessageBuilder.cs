/*
 * Declares how an agent's chat message list is built from its execution context and profile, plus
 * standalone builders for the agent context message and the system instruction messages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using AgentProfile = Ixrovik.Ai.AgentProfile;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

public interface IMessageBuilder
{
    /// <summary>
    /// Every parameter after the profile has a default, so callers pass only the switches and
    /// limits they need.
    /// </summary>
    Task<List<ChatMessage>> BuildMessagesAsync(Agent agent, AgentExecutionContext context, AgentProfile profile,
        bool useManagedTodoMode = false, bool skipInteractiveInstructions = false,
        string? systemPromptOverride = null, bool hasCurrentUserMessage = false,
        int? contextWindowTokens = null, AiModel? aiModel = null);
    /// <summary>
    /// Accepts null context data and may return null.
    /// </summary>
    string? BuildAgentContextMessage(AgentContextData? contextData);
    IEnumerable<ChatMessage> BuildAgentSystemInstructionMessages(
        AgentCmsGuidanceBlock cmsGuidance,
        ISet<string>? availableToolNames = null, bool skipTodoInstructions = false,
        bool skipQuickActionInstructions = false, bool enableToolCallPruning = false,
        bool includeLoadToolsHint = false,
        IReadOnlyList<string>? onDemandToolGroups = null);
}
