using System;

namespace Ixrovik.Agents {
    public partial class AgentOrchestrator : IAgentExecutionService, IInMemoryApprovalService, IDisposable {
    }
}
