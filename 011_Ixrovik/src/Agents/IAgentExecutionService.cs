using Ixrovik.Models;

namespace Ixrovik.Agents;

/// <summary>
/// Runs, stops and resumes agents in the background; callers read the outcome through
/// GetAgentExecution rather than awaiting the run itself.
/// </summary>
public interface IAgentExecutionService
{
    /// <summary>
    /// Starts agent execution in the background.
    /// The method returns once the Agent is running; the result is available via GetAgentExecution().
    /// The Agent must be in Pending status to start execution.
    /// </summary>
    /// <param name="request">Contains only the AgentId - all necessary data is in the Agent</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>RunAgentResponse with success model indicating if execution was started</returns>
    Task<RunAgentResponse> RunAgentAsync(RunAgentRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops a running agent by cancelling its execution task.
    /// The agent will transition to Stopped status and can be resumed later.
    /// </summary>
    /// <param name="request">Contains the AgentId to stop</param>
    /// <returns>StopAgentResponse indicating if stop was initiated or if agent was already stopped</returns>
    Task<StopAgentResponse> StopAgentAsync(StopAgentRequest request);

    /// <summary>
    /// Returns null when no execution is known for the agent; callers poll this after RunAgentAsync
    /// or RestartAgentAsync return, since those do not wait for the run to finish.
    /// </summary>
    AgentExecution? GetAgentExecution(Guid agentId);

    /// <summary>
    /// Restarts an agent by resuming execution from its current conversation state.
    /// Starts the agent running on a background thread and returns immediately.
    /// </summary>
    /// <param name="agentId">The unique identifier of the agent to restart</param>
    /// <returns>RunAgentResponse with success model indicating if execution was started</returns>
    Task<RunAgentResponse> RestartAgentAsync(Guid agentId);

    /// <summary>
    /// Consumes the durable resume stamp and restarts the agent only if it validates fresh
    /// and the resume is still consistent. Used by the resume daemon; leaves
    /// approval-held agents to the approval-resume path.
    /// </summary>
    /// <returns>True if a run was started.</returns>
    Task<bool> ResumeAgentAsync(Guid agentId);
}
