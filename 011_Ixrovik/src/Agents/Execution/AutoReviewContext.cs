using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Functions;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Everything a review of pending auto-mode actions needs from the calling turn.
/// </summary>
public sealed class AutoReviewContext
{
    public AgentFunctionCallContext? CallContext { get; set; }

    public AgentFunctions? Functions { get; set; }

    public IReadOnlyList<ChatMessage>? Messages { get; set; }

    public IReadOnlyDictionary<string, AutoActionIdentity>? Actions { get; set; }

    /// <summary>
    /// A struct value, so it is never null even when the other members are.
    /// </summary>
    public AutoAuthoritySnapshot Authority { get; set; }

    public Guid? MessageId { get; set; }

    public CostTracker? CostTracker { get; set; }
}
