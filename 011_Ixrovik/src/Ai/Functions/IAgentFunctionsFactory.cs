/*
 * Builds AgentFunctions from tools keyed by name, each with a mode and config; the approval
 * service is optional.
 */
using System.Collections.Generic;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions;

public interface IAgentFunctionsFactory
{
    public AgentFunctions Create(Dictionary<string, (string Mode, AgentToolConfig Config)> tools, Ixrovik.Agents.IInMemoryApprovalService inMemoryApprovalService = null);
}
