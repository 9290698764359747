using Ixrovik.Ai;
using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Builds the per-request dynamic context attached to an agent execution — media paths, selected Sitecore
/// items, attached skills, load_tool suggestions, etc. Runs once per request and mutates the supplied
/// AgentContextData in place before it's serialized to AgentMetadata and rendered into the user message.
/// </summary>
public interface IAgentDynamicContextBuilder
{
    /// <summary>
    /// contextData is changed in place and also returned, so the caller's instance no longer holds
    /// its earlier values after the call.
    /// </summary>
    Task<AgentContextData> EnrichContextAsync(
        Agent agent,
        AgentExecutionContext executionContext,
        AgentProfile profile,
        AgentContextData contextData);
}
