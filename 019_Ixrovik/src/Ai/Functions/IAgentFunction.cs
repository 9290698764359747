using Ixrovik.Ai.Clients;
using Sitecore.Data;
using Sitecore.Data.Items;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Contract for one agent tool: metadata, the Sitecore item configuration, parameter schema,
/// execution, UI description and approval.
/// </summary>
public interface IAgentFunction
{
    string FunctionName { get; }
    string Description { get; }
    /// <summary>
    /// ExecuteAsync, SetToolCallDescriptionAsync and GetApprovalInfo each receive isComplete, so
    /// implementations must handle calls where it is false.
    /// </summary>
    bool AllowStreamingExecution { get; }

    /// <summary>
    /// The Sitecore template ID for this tool (e.g., "edafe13ab5e0471ab0be031fa41a39cc")
    /// </summary>
    ID ToolTemplateId { get; }

    /// <summary>
    /// The folder name within AgentTools for this tool's item
    /// </summary>
    string DefaultFolderName { get; }

    /// <summary>
    /// Field names this tool requires. Each name must have a corresponding entry in GetDefaultConfiguration().
    /// </summary>
    IReadOnlyList<string> GetRequiredFieldNames();

    /// <summary>
    /// Returns the default field values for a new tool item, keyed by field name. Must contain an entry
    /// for every name returned by GetRequiredFieldNames(). <paramref name="settingsRoot"/> is supplied so
    /// tools can embed palette IDs (icons, component types) that the tool's team knows about.
    /// </summary>
    Dictionary<string, string> GetDefaultConfiguration(Item settingsRoot);

    /// <summary>
    /// Returns the parameter schema for this tool by inspecting the function implementation.
    /// </summary>
    Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context);

    /// <summary>
    /// Executes the tool with the provided arguments.
    /// </summary>
    Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null);

    /// <summary>
    /// Sets the UI description for a tool call.
    /// </summary>
    Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context);

    /// <summary>
    /// Gets approval information for this tool call.
    /// </summary>
    ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete);
}
