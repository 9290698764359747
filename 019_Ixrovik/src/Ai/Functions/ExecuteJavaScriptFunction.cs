/*
 * Runs JavaScript in a sandbox where the script can call other agent tools, in one of two modes.
 * In the free-form mode the model supplies the script and its variables. In the configured mode
 * the tool item's fields supply the script, the parameter schema and an optional approval script,
 * and the call arguments become the variables. ExecuteAsync collects the tool names to block from
 * the nested call stack and hands JavaScriptExecutionHost a callback that sends each `tools.call`
 * through context.ToolExecutor with a nested context. It turns sandbox limit errors, rejected
 * promises and approval-required signals into ToolCallResult values, while GetApprovalInfo runs
 * the approval script in a tighter sandbox with no tool access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Executes sandboxed JavaScript that can call other available agent tools via
/// <c>await tools.call(name, args)</c> for orchestration across tools.
/// </summary>
public class ExecuteJavaScriptFunction : BaseAgentFunction
{
    /// <summary>
    /// Field names read from a configured JavaScript tool item: the script body, its JSON parameter
    /// schema, and an optional script that decides whether a call needs approval.
    /// </summary>
    private const string ScriptFieldName = "Script";
    private const string SchemaFieldName = "Schema";
    private const string ApprovalScriptFieldName = "Approval Script";
    /// <summary>
    /// Shared defaults whose limits CreateExecutionOptions copies into a fresh options object on
    /// every run, so this static instance itself is never changed here.
    /// </summary>
    private static readonly JavaScriptExecutionOptions ExecutionOptions = new();

    [PreserveNames]
    public class Args
    {
        [JsonProperty("script")]
        public string Script { get; set; }

        [JsonProperty("variables")]
        public Dictionary<string, object> Variables { get; set; }
    }

    [PreserveNames]
    public class ExecuteJavaScriptResultDto
    {
        [JsonProperty("result")]
        public object Result { get; set; }

        [JsonProperty("logs")]
        public List<string> Logs { get; set; }
    }

    public ExecuteJavaScriptFunction(ITraceLog traceLog)
        : base(traceLog)
    {
    }

    public override string FunctionName => "execute-javascript";
    public override string DefaultFolderName => "Scripts";
    /// <summary>
    /// ExecuteAsync returns null until the arguments are complete, so partial argument streams
    /// never start a script.
    /// </summary>
    public override bool AllowStreamingExecution => false;

    public override string Description =>
        "Executes a sandboxed JavaScript script that can call other available agent tools via await tools.call(name, args). " +
        "Use this for loops, conditionals, and data reshaping across multiple tool calls. " +
        "Return a value explicitly if the script should produce a result. " +
        "Available tools are exposed via tools.availableTools. Use vars for input variables and console.log() for debugging.";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // Configured tools publish the schema stored on the item, and parser warnings are logged
        // with the tool name; every other case gets the fixed script/variables schema below.
        if (IsConfiguredJavaScriptTool(context?.ToolItem))
        {
            return Task.FromResult(JsonSchemaFunctionParametersParser.Parse(
                context.ToolItem[SchemaFieldName],
                message => TraceLog.Warn<ExecuteJavaScriptFunction>(message + $" Tool '{context.ToolItem?.Name ?? FunctionName}'.")));
        }

        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["script"] = new()
                {
                    type = "string",
                    description = "Required. JavaScript source code to execute. Use await tools.call(toolName, argsObject) to invoke available agent tools and return a value explicitly if needed."
                },
                ["variables"] = new()
                {
                    type = "object",
                    description = "Optional. Key-value pairs injected into the script as vars."
                }
            },
            required = new List<string> { "script" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        // A null result means there is nothing to run yet; the call is retried once all arguments
        // have arrived.
        if (!isComplete)
            return null;

        var isConfiguredTool = IsConfiguredJavaScriptTool(context?.ToolItem);
        string script;
        Dictionary<string, object> variables;

        // In configured mode the script always comes from the item, and the model's whole argument
        // object becomes the script's variables.
        if (isConfiguredTool)
        {
            script = context.ToolItem[ScriptFieldName];
            if (string.IsNullOrWhiteSpace(script))
            {
                return new ToolCallResult
                {
                    Error = $"Configured JavaScript tool '{context.ToolItem?.Name ?? FunctionName}' is missing its Script field."
                };
            }

            // Blank arguments succeed with an empty variable set; JSON that is not an object, or
            // that cannot be parsed, returns the error text instead.
            if (!TryParseArgumentsObject(args, out variables, out var parseError))
            {
                return new ToolCallResult { Error = parseError };
            }
        }
        else
        {
            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.Script))
            {
                return new ToolCallResult
                {
                    Error = "Missing required parameter: script."
                };
            }

            script = parsed.Script;
            // Missing variables become an empty case-insensitive dictionary, so the script still
            // receives a vars object.
            variables = parsed.Variables ?? new(StringComparer.InvariantCultureIgnoreCase);
        }

        // Nested calls can only be dispatched through ToolExecutor. Argument errors are checked
        // first, so they are reported even when no executor exists.
        if (context?.ToolExecutor == null)
        {
            return new ToolCallResult
            {
                Error = "Tool execution context is not available."
            };
        }

        try
        {
            // Blocks names already on the JavaScript call stack, plus this tool when it is
            // configured. For example, if configured tool A calls configured tool B, B's context
            // carries the stack {A}, so B blocks {A, B} and cannot call back into A or itself.
            var blockedToolNames = BuildBlockedToolNames(context, isConfiguredTool);
            // Filters the names exposed as tools.availableTools, so the script is not offered
            // tools it would be refused.
            var availableToolNames = (context.AvailableToolNames ?? Array.Empty<string>())
                .Where(name => !blockedToolNames.Contains(name))
                .ToArray();
            // The self name is the item's name, or "execute-javascript" in free-form mode, and
            // BlockSelfInvocation is always turned on.
            var executionOptions = CreateExecutionOptions(blockedToolNames, ResolveCurrentToolName(context));
            // An approval is passed to nested calls only when a configured tool's current call has
            // a non-blank ApprovalBy. Nested calls then share that CurrentToolCall and are not
            // asked for approval again.
            var shouldPropagateApproval = isConfiguredTool && !string.IsNullOrWhiteSpace(context?.CurrentToolCall?.ApprovalBy);

            var executionResult = await JavaScriptExecutionHost.ExecuteAsync(
                    script,
                    variables,
                    async (toolName, argsJson) =>
                    {
                        // Each tools.call gets its own nested context. The stack is set to a copy
                        // of the blocked set, so deeper levels inherit every name blocked so far.
                        var nestedContext = context.CreateNestedToolContext();
                        nestedContext.JavaScriptToolCallStack = blockedToolNames.ToArray();
                        if (shouldPropagateApproval)
                        {
                            nestedContext.CurrentToolCall = context.CurrentToolCall;
                        }

                        // A blank argument string from the script is sent as an empty JSON object.
                        var nestedCall = new FunctionCall
                        {
                            Name = toolName,
                            Arguments = string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson
                        };

                        // Every nested call gets a unique id made of the outer call id (or the
                        // tool name when there is none), a colon and a GUID in "N" format of 32
                        // hex digits. It is always passed as complete.
                        var nestedResult = await context.ToolExecutor(
                                nestedCall,
                                string.Format("{0}:{1:N}", callId ?? ResolveCurrentToolName(context), Guid.NewGuid()),
                                true,
                                nestedContext)
                            .ConfigureAwait(false);

                        // Only these four fields of the nested result are visible to the script.
                        return new JavaScriptToolCallResult
                        {
                            Json = nestedResult?.Json,
                            Message = nestedResult?.Message,
                            Error = nestedResult?.Error,
                            ApprovalRequired = nestedResult?.ApprovalRequired
                        };
                    },
                    availableToolNames,
                    executionOptions)
                .ConfigureAwait(false);

            var response = new ExecuteJavaScriptResultDto
            {
                Result = executionResult.Result,
                Logs = executionResult.Logs
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(response, Formatting.Indented)
            };
        }
        catch (JavaScriptToolApprovalRequiredException ex)
        {
            // A nested tool that needs approval can end the run by throwing. The request is then
            // returned as this call's approval requirement instead of as a failure.
            return CreateApprovalRequiredResult(ex.ApprovalRequired);
        }
        catch (PromiseRejectedException ex)
        {
            // The same approval signal can also arrive as the reason for a rejected promise,
            // possibly wrapped in other exceptions. It is searched for before the rejection is
            // reported as a plain error.
            var approvalRequired = TryExtractApprovalRequired(ex);
            if (approvalRequired != null)
            {
                return CreateApprovalRequiredResult(approvalRequired);
            }

            return new ToolCallResult
            {
                Error = "JavaScript promise rejected: " + NormalizeRejectedValue(ex.RejectedValue)
            };
        }
        catch (StatementsCountOverflowException ex)
        {
            // The sandbox stopped the script because it ran more statements than MaxStatements
            // allows.
            return new ToolCallResult
            {
                Error = "JavaScript execution stopped after exceeding the statement limit: " + ex.Message
            };
        }
        catch (MemoryLimitExceededException ex)
        {
            // The sandbox stopped the script because it went over MemoryLimitBytes.
            return new ToolCallResult
            {
                Error = "JavaScript execution exceeded the memory limit: " + ex.Message
            };
        }
        catch (TimeoutException ex)
        {
            // The run took longer than TimeoutInterval.
            return new ToolCallResult
            {
                Error = "JavaScript execution timed out: " + ex.Message
            };
        }
        catch (Exception ex)
        {
            // Only unexpected failures are logged. The limit and rejection cases above become
            // error results without a log entry.
            TraceLog.Error<ExecuteJavaScriptFunction>("Error executing sandboxed JavaScript", ex);
            return new ToolCallResult
            {
                Error = "Failed to execute JavaScript: " + ex.Message
            };
        }
    }

    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        // Free-form scripts can run any code and call tools, so they always require approval,
        // whatever the arguments are.
        if (!IsConfiguredJavaScriptTool(context?.ToolItem))
        {
            return new()
            {
                Status = ApprovalStatus.Required,
                Summary = "Executing JavaScript can orchestrate other tools and requires approval."
            };
        }

        var approvalScript = context.ToolItem[ApprovalScriptFieldName];
        // A configured tool with no approval script is treated as needing no approval.
        if (string.IsNullOrWhiteSpace(approvalScript))
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired
            };
        }

        // The approval script needs the final arguments, so the decision stays pending while they
        // are still streaming.
        if (!isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Pending,
                Summary = "Awaiting arguments to evaluate approval"
            };
        }

        try
        {
            // Arguments that cannot be read lead to Required, with the parse error as the summary.
            if (!TryParseArgumentsObject(args, out var rawArgs, out var parseError))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = parseError
                };
            }

            // Runs synchronously with no tool callback, no available tools and the short limits
            // from CreateApprovalExecutionOptions. The approval script can only inspect its
            // inputs.
            var execution = JavaScriptExecutionHost.Execute(
                approvalScript,
                BuildApprovalVariables(rawArgs, context),
                null,
                Array.Empty<string>(),
                CreateApprovalExecutionOptions());

            // Any result the parser rejects, and any exception below, leads to Required, so a
            // faulty approval script never skips approval.
            if (JavaScriptToolApprovalParser.TryParse(execution.Result, out var approvalInfo))
            {
                return approvalInfo;
            }

            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"JavaScript tool '{context.ToolItem?.Name ?? FunctionName}' returned an invalid approval result."
            };
        }
        catch (Exception ex)
        {
            TraceLog.Warn<ExecuteJavaScriptFunction>(
                $"Failed to evaluate approval script for JavaScript tool '{context.ToolItem?.Name ?? FunctionName}': {ex.Message}");
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"Could not validate JavaScript tool '{context.ToolItem?.Name ?? FunctionName}' automatically."
            };
        }
    }

    public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
    {
        // Prefers the item's display name, then its item name, then the function name from the
        // call. The base description is used only when all of these are blank.
        var toolName = (context as AgentFunctionCallContext)?.ToolItem?.DisplayName
            ?? (context as AgentFunctionCallContext)?.ToolItem?.Name
            ?? extendedToolCall?.Function?.Name;
        if (!string.IsNullOrWhiteSpace(toolName))
        {
            extendedToolCall.DisplayName = toolName;
            return Task.CompletedTask;
        }

        return base.SetToolCallDescriptionAsync(extendedToolCall, isComplete, context);
    }

    private static bool IsConfiguredJavaScriptTool(Sitecore.Data.Items.Item toolItem)
    {
        return JavaScriptToolItemHelper.IsJavaScriptToolItem(toolItem);
    }

    private static string ResolveCurrentToolName(AgentFunctionCallContext context)
    {
        // Falls back to the same literal as FunctionName, so free-form runs block themselves under
        // their public tool name.
        if (!string.IsNullOrWhiteSpace(context?.ToolItem?.Name))
        {
            return context.ToolItem.Name;
        }

        return "execute-javascript";
    }

    private static HashSet<string> BuildBlockedToolNames(AgentFunctionCallContext context, bool includeCurrentTool)
    {
        // Names are compared without regard to case, so "ToolA" and "toola" count as the same
        // blocked tool.
        var blockedToolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        foreach (var toolName in context?.JavaScriptToolCallStack ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(toolName))
            {
                blockedToolNames.Add(toolName);
            }
        }

        if (includeCurrentTool)
        {
            var currentToolName = ResolveCurrentToolName(context);
            if (!string.IsNullOrWhiteSpace(currentToolName))
            {
                blockedToolNames.Add(currentToolName);
            }
        }

        return blockedToolNames;
    }

    private static JavaScriptExecutionOptions CreateExecutionOptions(
        IEnumerable<string> blockedToolNames,
        string selfToolName)
    {
        // A new options object is built for each run, so the blocked list and self name of one
        // call never reach another. Tool calls are always allowed here.
        return new JavaScriptExecutionOptions
        {
            TimeoutInterval = ExecutionOptions.TimeoutInterval,
            MaxStatements = ExecutionOptions.MaxStatements,
            MemoryLimitBytes = ExecutionOptions.MemoryLimitBytes,
            MaxScriptLengthChars = ExecutionOptions.MaxScriptLengthChars,
            AllowToolCalls = true,
            BlockSelfInvocation = true,
            SelfToolName = selfToolName ?? ExecutionOptions.SelfToolName,
            BlockedToolNames = blockedToolNames?.ToArray() ?? Array.Empty<string>()
        };
    }

    private static JavaScriptExecutionOptions CreateApprovalExecutionOptions()
    {
        // Tight fixed limits for approval scripts: 5 seconds, 1000 statements, 1,000,000 bytes of
        // memory and 20,000 characters of source, with tool calls turned off.
        return new JavaScriptExecutionOptions
        {
            TimeoutInterval = TimeSpan.FromSeconds(5),
            MaxStatements = 1000,
            MemoryLimitBytes = 1000000,
            MaxScriptLengthChars = 20000,
            AllowToolCalls = false,
            BlockSelfInvocation = false,
            SelfToolName = null,
            BlockedToolNames = Array.Empty<string>()
        };
    }

    private static bool TryParseArgumentsObject(string args, out Dictionary<string, object> variables, out string error)
    {
        // The outputs are set before any return, so callers always get a non-null dictionary and
        // can test the error.
        variables = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        error = null;

        if (string.IsNullOrWhiteSpace(args))
        {
            return true;
        }

        try
        {
            var parsed = JToken.Parse(args);
            if (parsed.Type != JTokenType.Object)
            {
                error = "JavaScript tool arguments must be a JSON object.";
                return false;
            }

            // After a successful parse, the dictionary built by ToObject replaces the initial one.
            // Nested objects and arrays stay Json.NET token values rather than plain dictionaries.
            variables = parsed.ToObject<Dictionary<string, object>>() ?? new(StringComparer.InvariantCultureIgnoreCase);
            return true;
        }
        catch (Exception ex)
        {
            error = "Invalid arguments: " + ex.Message;
            return false;
        }
    }

    private Dictionary<string, object> BuildApprovalVariables(
        Dictionary<string, object> args,
        AgentFunctionCallContext context)
    {
        // The approval script receives vars.args, vars.mode, vars.tool with name and description,
        // and vars.context.
        return new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
        {
            ["args"] = args ?? new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase),
            ["mode"] = context?.Mode,
            ["tool"] = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["name"] = context?.ToolItem?.Name,
                ["description"] = context?.ToolItem?["Description"]
            },
            ["context"] = BuildApprovalContextProjection(context)
        };
    }

    private Dictionary<string, object> BuildApprovalContextProjection(AgentFunctionCallContext context)
    {
        // Exposes only ids, the selected text and the selection from the agent context. Items with
        // a blank id are left out of itemIds.
        var agentContext = context?.Agent?.Context;

        return new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
        {
            ["currentItemId"] = agentContext?.CurrentItemId,
            ["selectedText"] = agentContext?.SelectedText,
            ["selection"] = context?.Selection?.ToArray() ?? Array.Empty<string>(),
            ["itemIds"] = agentContext?.Items?
                .Where(x => !string.IsNullOrWhiteSpace(x?.Id))
                .Select(x => x.Id)
                .ToArray() ?? Array.Empty<string>()
        };
    }

    private static ToolCallResult CreateApprovalRequiredResult(ToolApprovalRequest approvalRequired)
    {
        // Error is set as well, so callers that only read Error still see why the call stopped.
        return new ToolCallResult
        {
            ApprovalRequired = approvalRequired,
            Error = BuildApprovalRequiredMessage(approvalRequired?.Approval)
        };
    }

    private static string BuildApprovalRequiredMessage(ApprovalInfo approvalInfo)
    {
        if (!string.IsNullOrWhiteSpace(approvalInfo?.Summary))
        {
            return "Approval required: " + approvalInfo.Summary;
        }

        return "Approval required: This operation requires user approval before it can be executed.";
    }

    private static ToolApprovalRequest TryExtractApprovalRequired(PromiseRejectedException ex)
    {
        return TryExtractApprovalRequired(ex?.RejectedValue);
    }

    private static ToolApprovalRequest TryExtractApprovalRequired(JsValue rejectedValue)
    {
        // Null or undefined rejections carry no approval request. If the value cannot be converted
        // to a .NET object, the result is also null.
        if (rejectedValue == null || rejectedValue.Type is Types.Null or Types.Undefined)
        {
            return null;
        }

        object rejectedObject;
        try
        {
            rejectedObject = rejectedValue.ToObject();
        }
        catch
        {
            return null;
        }

        return TryExtractApprovalRequired(rejectedObject);
    }

    private static ToolApprovalRequest TryExtractApprovalRequired(object rejectedObject)
    {
        // Checks the object itself first. For an AggregateException it then checks each flattened
        // inner exception, and after that the InnerException chain, returning the first request it
        // finds.
        if (rejectedObject is JavaScriptToolApprovalRequiredException ex)
        {
            return ex.ApprovalRequired;
        }

        if (rejectedObject is ToolApprovalRequest approvalRequired)
        {
            return approvalRequired;
        }

        if (rejectedObject is Exception exception)
        {
            if (exception is AggregateException aggregateException)
            {
                foreach (var innerException in aggregateException.Flatten().InnerExceptions)
                {
                    var extracted = TryExtractApprovalRequired(innerException);
                    if (extracted != null)
                    {
                        return extracted;
                    }
                }
            }

            if (exception.InnerException != null)
            {
                var extracted = TryExtractApprovalRequired(exception.InnerException);
                if (extracted != null)
                {
                    return extracted;
                }
            }
        }

        return null;
    }

    private static string NormalizeRejectedValue(JsValue rejectedValue)
    {
        // Builds the rejection text. For example, reject("boom") gives "boom", a rejection holding
        // an exception gives its message, and other objects are serialized to JSON, falling back
        // to ToString when serialization or conversion fails.
        if (rejectedValue == null || rejectedValue.Type == Types.Null)
        {
            return "null";
        }

        if (rejectedValue.Type == Types.Undefined)
        {
            return "undefined";
        }

        object rejectedObject;
        try
        {
            rejectedObject = rejectedValue.ToObject();
        }
        catch
        {
            return rejectedValue.ToString();
        }

        if (rejectedObject == null)
        {
            return "null";
        }

        if (rejectedObject is Exception exception && !string.IsNullOrWhiteSpace(exception.Message))
        {
            return exception.Message;
        }

        if (rejectedObject is string text)
        {
            return text;
        }

        try
        {
            return JsonConvert.SerializeObject(rejectedObject);
        }
        catch
        {
            return rejectedObject.ToString();
        }
    }
}
