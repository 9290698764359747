using Ixrovik.Ai.Clients;
using Ixrovik.Security;
using Ixrovik.ComponentProviders;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Workflows;
using Ixrovik.Licensing;
using Ixrovik.EditorAi.EditActions;
using Ixrovik.Versioning;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Tools arrive keyed by function name, so each name appears once; each args string travels with
/// its Sitecore tool item.
/// </summary>
public interface IAgentFunctionsFactory
{
	/// <summary>
	/// Create AgentFunctions for use in Agent Mode
	/// </summary>
	/// <param name="tools">Dictionary of function name to (arguments, toolItem) extracted from Sitecore</param>
	/// <param name="inMemoryApprovalService">Optional approval service for managed-todo mode</param>
	AgentFunctions Create(Dictionary<string, (string args, Item toolItem)> tools, IInMemoryApprovalService inMemoryApprovalService = null);
}
