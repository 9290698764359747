using System;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Ai.Mcp;
using Ixrovik.Agents;
using Ixrovik.Settings;
using System.Collections.Generic;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Builds one AgentFunctions instance for a run, wiring in every IAgentFunction
    /// registered in the container (core, content, and editor assemblies), the MCP
    /// surface, and the in-memory approval service used by the autonomous script
    /// runner and keyless schedule runs.
    /// </summary>
    public class AgentFunctionsFactory : IAgentFunctionsFactory
    {
        private readonly ITraceLog _traceLog;
        private readonly IServiceProvider _serviceProvider;

        public AgentFunctionsFactory(ITraceLog traceLog, IServiceProvider serviceProvider)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public AgentFunctions Create(
            Dictionary<string, (string Mode, AgentToolConfig Config)> tools,
            IInMemoryApprovalService inMemoryApprovalService = null)
        {
            // Every IAgentFunction registration is gathered afresh per call, so a function added
            // to the container joins the next run without changes here.
            var functions = _serviceProvider.GetServices<IAgentFunction>();
            var mcpService = _serviceProvider.GetRequiredService<McpService>();
            // An approval service passed by the caller wins over the container's; the container's
            // may be null, as may the load service, while the MCP service must be registered or
            // this throws.
            var approvalService = inMemoryApprovalService
                ?? _serviceProvider.GetService<IInMemoryApprovalService>();
            var loadService = _serviceProvider.GetService<IAgentToolLoadService>();

            return new AgentFunctions(_traceLog, functions, tools, mcpService, approvalService, loadService);
        }
    }
}
