/*
 * Declares how chat messages for an agent run are assembled from the agent, its execution context
 * and profile. It also covers rendering context data into one message string, and producing system
 * instruction messages for a page item, narrowed by an optional tool-name set and opt-out flags.
 */
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Sitecore.Data.Items;

namespace Ixrovik.Agents.Execution;

public interface IMessageBuilder
{
    Task<List<ChatMessage>> BuildMessagesAsync(
        Agent agent, 
        AgentExecutionContext context,
        AgentProfile profile,
        bool useManagedTodoMode = false,
        bool skipInteractiveInstructions = false,
        string systemPromptOverride = null);
    
    string BuildAgentContextMessage(AgentContextData contextData);
    
    IEnumerable<ChatMessage> BuildAgentSystemInstructionMessages(
        Item pageItem, 
        ISet<string> availableToolNames = null,
        bool skipTodoInstructions = false,
        bool skipQuickActionInstructions = false,
        bool disableToolCallPruning = false);
}
