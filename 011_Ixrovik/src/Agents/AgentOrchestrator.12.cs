using System;

namespace Ixrovik.Agents {
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable {
        /// <summary>
        /// What the capacity policy weighs of one runner: its status, whether its task is still
        /// running, and whether it is inside its execution loop.
        /// </summary>
        private static AgentExecutionCapacityPolicy.ExecutionSlotSnapshot ToExecutionSlotSnapshot(AgentRunner runner) {
            var execution = runner?.Execution;
            var executionTask = execution?.ExecutionTask;
            return new AgentExecutionCapacityPolicy.ExecutionSlotSnapshot(
                execution?.Status.ToString(),
                executionTask != null && !executionTask.IsCompleted,
                execution?.IsInExecutionLoop == true);
        }
    }
}
