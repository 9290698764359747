using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Interface that all agent functions must implement
/// </summary>
public interface IAgentFunction
{
    /// <summary>
    /// Unique name of the function as it will be referenced in GPT
    /// </summary>
    string FunctionName { get; }

    /// <summary>
    /// Description provided to GPT
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Determines if the function should execute while streaming (true) or after completion (false)
    /// </summary>
    bool AllowStreamingExecution { get; }

    /// <summary>
    /// Whether this tool requires user approval when running in autonomous mode.
    /// Set to true for meta-level management tools (e.g., spawning new agents, modifying configurations).
    /// </summary>
    bool RequiresApprovalInAutonomousMode { get; }

    /// <summary>
    /// Identifier of the tool's template.
    /// </summary>
    Guid ToolTemplateId { get; }

    /// <summary>
    /// Default folder name of the tool.
    /// </summary>
    string DefaultFolderName { get; }

    /// <summary>
    /// Names of the fields the tool requires.
    /// </summary>
    IReadOnlyList<string> GetRequiredFieldNames();

    /// <summary>
    /// Gets the parameters GPT should provide when calling this function
    /// Now async to allow for dynamic parameter generation (e.g., listing available contexts)
    /// </summary>
    Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context);

    /// <summary>
    /// Executes the function logic.
    /// All executions produce a <see cref="ToolCallResult"/> — both paused
    /// (confirmation or expired-approval) and completed outcomes are stored
    /// as role: "tool" messages. There is no third emission channel.
    /// </summary>
    Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null);

    /// <summary>
    /// Allow functions to adjust the description they provide to describe what function call they are currently doing. (e.g., 'Reading Code Site') The description will display to the user while a function is calling.
    /// </summary>
    Task SetToolCallDescriptionAsync(Clients.ExtendedToolCall extendedToolCall, bool isComplete, Clients.FunctionCallContext context);

    /// <summary>
    /// Describes the approval needed for this call; isComplete tells whether the arguments are
    /// final or still streaming.
    /// </summary>
    ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete);
}
