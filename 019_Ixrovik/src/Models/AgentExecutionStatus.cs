namespace Ixrovik.Models
{
    /// <summary>
    /// Lifecycle status of agent executions
    /// </summary>
    public enum AgentExecutionStatus
    {
        /// <summary>
        /// Execution is queued and waiting to start
        /// </summary>
        Queued = 0,

        /// <summary>
        /// Execution is currently running
        /// </summary>
        Running = 1,

        /// <summary>
        /// Execution is paused while waiting for approval
        /// </summary>
        WaitingForApproval = 2,

        /// <summary>
        /// Execution completed successfully
        /// </summary>
        Completed = 3,

        /// <summary>
        /// Execution failed with an error
        /// </summary>
        Error = 4,

        /// <summary>
        /// Execution was cancelled by user
        /// </summary>
        Cancelled = 5
    }
}
