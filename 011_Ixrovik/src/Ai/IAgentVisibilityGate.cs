using Ixrovik.Operations;
using System;
using System.Threading.Tasks;

namespace Ixrovik.Ai;

/// <summary>
/// Single semantic question every externally visible boundary asks after the existing
/// transport/authentication boundary succeeds:
/// May this exact signed-in subject see, open, stream, restore, or use this exact agent
/// right now?
///
/// Agent business state plus current subject capabilities are the sole inputs. No
/// transport, event-stream, visual-shell, telemetry, activation, or UI state may
/// override the answer. Every hidden or unusable answer collapses to one byte-identical
/// outside representation; hidden, bound, denied, unresolved and nonexistent are never
/// distinguishable across that boundary.
/// </summary>
public interface IAgentVisibilityGate
{
    /// <summary>
    /// Re-evaluates one subject/agent row, returning its cached verdict while it remains
    /// valid. The verdict carries the generation/capability evidence and the exact
    /// authorization/definition fences observed while evaluating this row.
    /// </summary>
    Task<AgentVisibilityVerdict> EvaluateAsync(EditSession session, Guid agentId, string stage, bool bypassCache = false);

    /// <summary>True while the app generation and proven capability evidence still match.</summary>
    bool IsCurrent(EditSession session, AgentVisibilityVerdict verdict);

    /// <summary>Conservatively reevaluates one agent for all cached subjects. Callers normally
    /// use the generation mutation journal so unrelated agents stay warm.</summary>
    void InvalidateAgent(Guid agentId);

    /// <summary>Conservatively reevaluates every cached subject/agent row.</summary>
    void InvalidateAll();
}
