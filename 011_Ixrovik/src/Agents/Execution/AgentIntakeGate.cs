using Ixrovik.Models;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// The scope gate a prompt passes before it is queued or executed: an agent whose context
/// names a store scope the acting person cannot be served is refused up front.
/// </summary>
public static class AgentIntakeGate
{
    /// <summary>
    /// The refusal for running <paramref name="agentId"/> inside <paramref name="context"/> as
    /// <paramref name="userName"/>, or <see langword="null"/> when the scope resolves.
    /// </summary>
    public static string RefusalFor(Guid agentId, AgentContextData context, string userName)
    {
        return AgentStoreScopeResolver.For(new Agent { Id = agentId }, context, userName).Refusal;
    }

    /// <summary>
    /// The context a prompt runs in: its own when it brings one, else the agent's persisted one.
    /// </summary>
    public static AgentContextData EffectivePromptContext(AgentContextData promptContext, AgentContextData agentContext)
    {
        return promptContext ?? agentContext;
    }
}
