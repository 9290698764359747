namespace Ixrovik.Agents.Execution;

/// <summary>
/// Thrown when a turn is refused at intake because the agent's context names a store scope
/// the acting person cannot be served; the message is the scope's refusal.
/// </summary>
public sealed class AgentStoreScopeRefusedException : Exception
{
    public AgentStoreScopeRefusedException(string refusal) : base(refusal)
    {
    }
}
