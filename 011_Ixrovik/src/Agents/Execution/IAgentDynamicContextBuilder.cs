/*
 * Declares one asynchronous step that takes an agent, its execution context and profile plus
 * existing context data, and returns context data.
 */
using AgentProfile = Ixrovik.Ai.AgentProfile;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

public interface IAgentDynamicContextBuilder
{
    Task<AgentContextData> EnrichContextAsync(Agent agent, AgentExecutionContext executionContext,
        AgentProfile profile, AgentContextData contextData);
}
