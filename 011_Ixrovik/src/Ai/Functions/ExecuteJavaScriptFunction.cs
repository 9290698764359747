/*
 * Runs a JavaScript script in a sandbox host and lets it call other agent tools through the
 * context's ToolExecutor. The script comes either from the call arguments (ad-hoc form) or from a
 * configured tool record, whose call arguments then become the script's variables. Each nested
 * call gets its own nested context whose call stack carries the blocked tool names, so the chain
 * of JavaScript tools grows by one name per level and blocked names are withheld from the script.
 * GetApprovalInfo decides approval before a run: ad-hoc scripts always need it, while configured
 * tools may run their own approval script under tight limits. Approval demands raised by nested
 * calls come back either as a dedicated exception or inside a rejected promise, and both are
 * turned into an approval-required result.
 */
using Jint.Native;
using Jint.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai.Clients;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class ExecuteJavaScriptFunction : BaseAgentFunction
    {
        // Bare field names on a tool record.
        private const string ScriptFieldName = "Script";
        private const string SchemaFieldName = "Schema";
        private const string ApprovalScriptFieldName = "Approval Script";

        public ExecuteJavaScriptFunction(Ixrovik.ITraceLog traceLog)
            : base(traceLog)
        {
        }

        public override string FunctionName => "execute-javascript";
        public override string DefaultFolderName => "Scripts";
        public override bool AllowStreamingExecution => false;

        public override string Description => "Executes a sandboxed JavaScript script that can call other available agent tools via await tools.call(name, args). Use this for loops, conditionals, and data reshaping across multiple tool calls. Return a value explicitly if the script should produce a result. Available tools are exposed via tools.availableTools. Use vars for input variables and console.log() for debugging.";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // A configured tool publishes the parameter schema stored on its record. Parse
            // warnings are logged with the tool key so a broken schema can be traced to its
            // record.
            if (IsConfiguredJavaScriptTool(context?.ToolItem))
            {
                return Task.FromResult(JsonSchemaFunctionParametersParser.Parse(context.ToolItem.SchemaJson, message =>
                    TraceLog.Warn<ExecuteJavaScriptFunction>(message + $" Tool '{context.ToolItem?.Key ?? FunctionName}'.")));
            }

            // The ad-hoc form takes the script itself as an argument, plus optional variables, and
            // only script is required.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["script"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. JavaScript source code to execute. Use await tools.call(toolName, argsObject) to invoke available agent tools and return a value explicitly if needed."
                    },
                    ["variables"] = new GptFunctionParameter
                    {
                        type = "object",
                        description = "Optional. Key-value pairs injected into the script as vars."
                    }
                },
                required = new List<string> { "script" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
        {
            // Partial streamed arguments produce no result. The script runs only once the full
            // argument string has arrived.
            if (!isComplete)
            {
                return null;
            }

            var isConfiguredTool = IsConfiguredJavaScriptTool(context?.ToolItem);
            // For a configured tool the script is fixed by the record and never taken from the
            // model's arguments. The ad-hoc branch fills it from the arguments instead.
            string script = isConfiguredTool ? context.ToolItem.Script : null;
            Dictionary<string, object> variables;

            if (isConfiguredTool)
            {
                if (string.IsNullOrWhiteSpace(script))
                {
                    return new ToolCallResult
                    {
                        Error = $"Configured JavaScript tool '{context.ToolItem?.Key ?? FunctionName}' is missing its Script field."
                    };
                }

                // The whole argument object becomes the vars of a configured script. Empty or
                // whitespace arguments give an empty set, and any JSON that is not an object is
                // refused.
                if (!TryParseArgumentsObject(args, out variables, out var argumentError))
                {
                    return new ToolCallResult { Error = argumentError };
                }
            }
            else
            {
                var functionArgs = ParseFunctionArgs<Args>(args);
                if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.Script))
                {
                    return new ToolCallResult { Error = "Missing required parameter: script." };
                }

                script = functionArgs.Script;
                // Missing variables become an empty dictionary, so the host always receives a
                // non-null map.
                variables = functionArgs.Variables ?? new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }

            // The check runs before the script starts, because every tools.call inside it is
            // routed through this delegate.
            if (context?.ToolExecutor == null)
            {
                return new ToolCallResult { Error = "Tool execution context is not available." };
            }

            try
            {
                // Blocked names are the inherited call stack plus, for configured tools only, this
                // tool's own key. Example: configured tool "b" called from script tool "a" has
                // stack ["a"], so it blocks {a, b}. Case is ignored, and both names are also
                // removed from the list the script sees.
                var blockedToolNames = BuildBlockedToolNames(context, isConfiguredTool);
                var availableToolNames = (context.AvailableToolNames ?? Array.Empty<string>())
                    .Where(name => !blockedToolNames.Contains(name))
                    .ToArray();
                var executionOptions = CreateExecutionOptions(context.ToolItem, blockedToolNames, ResolveCurrentToolName(context));
                // Only configured tools with no MCP policy, whose current call records an
                // ApprovalBy, hand their CurrentToolCall down. Nested calls then carry the
                // parent's approval record instead of their own.
                var shouldPropagateApproval = isConfiguredTool && (context?.McpPolicy == null && !string.IsNullOrWhiteSpace(context?.CurrentToolCall?.ApprovalBy));

                var result = await JavaScriptExecutionHost.ExecuteAsync(
                        script,
                        variables,
                        async (toolName, argsJson) =>
                        {
                            // A fresh nested context per call keeps state from leaking between
                            // sibling calls. Setting its stack to the blocked set is what the
                            // nested tool's BuildBlockedToolNames reads back.
                            var nestedContext = context.CreateNestedToolContext();
                            nestedContext.JavaScriptToolCallStack = blockedToolNames.ToArray();
                            if (shouldPropagateApproval)
                            {
                                nestedContext.CurrentToolCall = context.CurrentToolCall;
                            }

                            var nestedFunctionCall = new FunctionCall
                            {
                                Name = toolName,
                                Arguments = string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson
                            };

                            var nestedResult = await context.ToolExecutor(
                                nestedFunctionCall,
                                $"{callId ?? ResolveCurrentToolName(context)}:{Guid.NewGuid():N}",
                                true,
                                nestedContext).ConfigureAwait(false);

                            // The nested result is reduced to what the host needs. JSON is
                            // normalised with the nested result's own property-name flag, and
                            // ApprovalRequired is passed through so the host can raise an approval
                            // demand.
                            return new JavaScriptToolCallResult
                            {
                                Json = nestedResult?.Json == null ? null : ToolCallResultSerializer.NormalizeJson(nestedResult.Json, nestedResult.PreserveJsonPropertyNames),
                                Message = nestedResult?.Message,
                                Error = nestedResult?.Error,
                                ApprovalRequired = nestedResult?.ApprovalRequired
                            };
                        },
                        availableToolNames,
                        executionOptions)
                    .ConfigureAwait(false);

                // The tool's output wraps the script's return value together with its captured
                // console logs.
                var payload = new ExecuteJavaScriptResultDto
                {
                    Result = result.Result,
                    Logs = result.Logs
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(payload, Formatting.Indented),
                    PreserveJsonPropertyNames = true
                };
            }
            catch (JavaScriptToolApprovalRequiredException ex)
            {
                // A nested tool that needs approval stops the whole script, and its request is
                // returned to the caller unchanged.
                return CreateApprovalRequiredResult(ex.ApprovalRequired);
            }
            catch (PromiseRejectedException ex)
            {
                // An approval demand can also arrive wrapped in a rejected promise, so that is
                // checked first. Otherwise the rejected value is reported as text.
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
                // These three catches turn the sandbox's statement, memory and time limits into
                // readable errors instead of logged failures.
                return new ToolCallResult
                {
                    Error = "JavaScript execution stopped after exceeding the statement limit: " + ex.Message
                };
            }
            catch (MemoryLimitExceededException ex)
            {
                return new ToolCallResult
                {
                    Error = "JavaScript execution exceeded the memory limit: " + ex.Message
                };
            }
            catch (TimeoutException ex)
            {
                return new ToolCallResult
                {
                    Error = "JavaScript execution timed out: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                // Any other failure inside the run is logged and returned as an error result
                // rather than thrown.
                TraceLog.Error<ExecuteJavaScriptFunction>("Error executing sandboxed JavaScript", ex);
                return new ToolCallResult
                {
                    Error = "Failed to execute JavaScript: " + ex.Message
                };
            }
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Ad-hoc scripts can do anything the model writes, so they always require approval
            // whatever the arguments.
            if (!IsConfiguredJavaScriptTool(context?.ToolItem))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "Executing JavaScript can orchestrate other tools and requires approval."
                };
            }

            var approvalScript = context.ToolItem.ApprovalScript;
            // A configured tool without an approval script runs without approval.
            if (string.IsNullOrWhiteSpace(approvalScript))
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.NotRequired
                };
            }

            // While arguments are still streaming the decision stays Pending, since the approval
            // script needs the full argument object.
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
                // Unparseable arguments fail closed: approval is required, with the parse error as
                // the summary.
                if (!TryParseArgumentsObject(args, out var variables, out var argumentError))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = argumentError
                    };
                }

                // The approval script runs synchronously with no tool callback and no tool names,
                // under the small limits of CreateApprovalExecutionOptions.
                var result = JavaScriptExecutionHost.Execute(
                    approvalScript,
                    BuildApprovalVariables(variables, context),
                    null,
                    Array.Empty<string>(),
                    CreateApprovalExecutionOptions());

                // Only a result the parser accepts decides the outcome. A null or malformed result
                // falls back to Required, with a summary telling the two cases apart.
                if (JavaScriptToolApprovalParser.TryParse(result.Result, out var approvalInfo))
                {
                    return approvalInfo;
                }

                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = result.Result == null
                        ? $"The approval script of JavaScript tool '{context.ToolItem?.Key ?? FunctionName}' returned no result."
                        : $"JavaScript tool '{context.ToolItem?.Key ?? FunctionName}' returned an invalid approval result."
                };
            }
            catch (Exception ex)
            {
                // A script that throws or hits a limit also falls back to Required, so a failing
                // approval script never lets a call through unchecked.
                TraceLog.Warn<ExecuteJavaScriptFunction>($"Failed to evaluate approval script for JavaScript tool '{context.ToolItem?.Key ?? FunctionName}': {ex.Message}");
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"Could not validate JavaScript tool '{context.ToolItem?.Key ?? FunctionName}' automatically."
                };
            }
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // The display name prefers the tool's label, then its key, then the raw function name.
            // When all are blank the base description is used.
            var customDisplayName =
                (context as AgentFunctionCallContext)?.ToolItem?.Label ??
                (context as AgentFunctionCallContext)?.ToolItem?.Key ??
                extendedToolCall?.Function?.Name;

            if (!string.IsNullOrWhiteSpace(customDisplayName))
            {
                extendedToolCall.DisplayName = customDisplayName;
                return Task.CompletedTask;
            }

            return base.SetToolCallDescriptionAsync(extendedToolCall, isComplete, context);
        }

        /// <summary>
        /// A tool record counts as a configured JavaScript tool only when its TemplateId equals
        /// this fixed GUID. Any other record, or none, takes the ad-hoc path.
        /// </summary>
        private static bool IsConfiguredJavaScriptTool(AgentToolConfig tool)
        {
            return tool != null &&
                   tool.TemplateId == Guid.Parse("9824e63b-b319-467b-be47-604b111f626f");
        }

        /// <summary>
        /// This name is used for self-blocking, for the host's SelfToolName and as the call-id
        /// prefix when no call id was given.
        /// </summary>
        private static string ResolveCurrentToolName(AgentFunctionCallContext context)
        {
            if (!string.IsNullOrWhiteSpace(context?.ToolItem?.Key))
            {
                return context.ToolItem.Key;
            }

            return "execute-javascript";
        }

        private static HashSet<string> BuildBlockedToolNames(AgentFunctionCallContext context, bool includeCurrentTool)
        {
            var blockedToolNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // Blank names in an inherited stack are skipped, so they never block a tool.
            foreach (var name in context?.JavaScriptToolCallStack ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    blockedToolNames.Add(name);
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

        internal static JavaScriptExecutionOptions CreateExecutionOptions(AgentToolConfig toolItem, IEnumerable<string> blockedToolNames, string selfToolName)
        {
            // Sandbox settings are read from the record's extra fields by name. A missing map or
            // field yields null, which FromFields receives as is.
            var options = JavaScriptExecutionOptions.FromFields(name =>
                toolItem?.ExtraFields != null && toolItem.ExtraFields.TryGetValue(name, out var value) ? value : null);
            // The host's own SelfToolName is kept only when no name is supplied. The blocked set
            // is copied into an array.
            options.SelfToolName = selfToolName ?? options.SelfToolName;
            options.BlockedToolNames = blockedToolNames == null ? Array.Empty<string>() : blockedToolNames.ToArray();
            return options;
        }

        /// <summary>
        /// Approval scripts get 5 seconds, 1000 statements, 1,000,000 bytes of memory and 20000
        /// characters of source, and may not call tools.
        /// </summary>
        private static JavaScriptExecutionOptions CreateApprovalExecutionOptions()
        {
            return new JavaScriptExecutionOptions
            {
                TimeoutInterval = TimeSpan.FromSeconds(5),
                MaxStatements = 1000,
                MemoryLimitBytes = 1_000_000,
                MaxScriptLengthChars = 20000,
                AllowToolCalls = false,
                BlockSelfInvocation = false,
                SelfToolName = null,
                BlockedToolNames = Array.Empty<string>()
            };
        }

        private static bool TryParseArgumentsObject(string args, out Dictionary<string, object> variables, out string error)
        {
            variables = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            error = null;

            if (string.IsNullOrWhiteSpace(args))
            {
                // Empty arguments are valid and give an empty variable set, matching a tool that
                // takes no parameters.
                return true;
            }

            try
            {
                var token = JToken.Parse(args);
                if (token.Type != JTokenType.Object)
                {
                    error = "JavaScript tool arguments must be a JSON object.";
                    return false;
                }

                // A JSON null or a failed conversion still leaves a non-null dictionary for
                // callers.
                variables = token.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                return true;
            }
            catch (Exception ex)
            {
                error = "Invalid arguments: " + ex.Message;
                return false;
            }
        }

        private Dictionary<string, object> BuildApprovalVariables(Dictionary<string, object> args, AgentFunctionCallContext context)
        {
            // The approval script sees args, the run mode, the tool's key and description, and a
            // small context projection.
            return new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["args"] = args ?? new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase),
                ["mode"] = context?.Mode,
                ["tool"] = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                {
                    ["name"] = context?.ToolItem?.Key,
                    ["description"] = context?.ToolItem?.Description
                },
                ["context"] = BuildApprovalContextProjection(context)
            };
        }

        /// <summary>
        /// Only ids and text are projected, never whole items. Items with blank ids are dropped,
        /// and missing lists become empty arrays.
        /// </summary>
        private Dictionary<string, object> BuildApprovalContextProjection(AgentFunctionCallContext context)
        {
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

        /// <summary>
        /// Both fields are set: ApprovalRequired drives the approval flow, and Error gives a
        /// readable message.
        /// </summary>
        private static ToolCallResult CreateApprovalRequiredResult(ToolApprovalRequest approvalRequired)
        {
            return new ToolCallResult
            {
                ApprovalRequired = approvalRequired,
                Error = BuildApprovalRequiredMessage(approvalRequired?.Approval)
            };
        }

        private static string BuildApprovalRequiredMessage(ApprovalInfo approvalInfo)
        {
            // A blank summary falls back to a generic approval message.
            if (string.IsNullOrWhiteSpace(approvalInfo?.Summary))
            {
                return "Approval required: This operation requires user approval before it can be executed.";
            }

            return "Approval required: " + approvalInfo.Summary;
        }

        private static ToolApprovalRequest TryExtractApprovalRequired(PromiseRejectedException ex)
        {
            return TryExtractApprovalRequired(ex?.RejectedValue);
        }

        private static ToolApprovalRequest TryExtractApprovalRequired(JsValue rejectedValue)
        {
            // Undefined and null rejections carry no approval request.
            if (rejectedValue == null || rejectedValue.Type == Types.Undefined || rejectedValue.Type == Types.Null)
            {
                return null;
            }

            try
            {
                // Conversion of the JavaScript value to a CLR object can throw. Such failures mean
                // "no approval found", so the plain rejection error is reported instead.
                return TryExtractApprovalRequired(rejectedValue.ToObject());
            }
            catch
            {
                return null;
            }
        }

        private static ToolApprovalRequest TryExtractApprovalRequired(object rejectedObject)
        {
            // Accepted forms are the approval exception, a bare request, or an exception that
            // wraps either.
            if (rejectedObject is JavaScriptToolApprovalRequiredException jsApprovalEx)
            {
                return jsApprovalEx.ApprovalRequired;
            }

            if (rejectedObject is ToolApprovalRequest approvalRequest)
            {
                return approvalRequest;
            }

            if (rejectedObject is Exception ex)
            {
                if (ex is AggregateException aggregateEx)
                {
                    // Aggregate exceptions are flattened and searched in order, and the first
                    // request found wins. The InnerException chain is searched after that.
                    foreach (var innerEx in aggregateEx.Flatten().InnerExceptions)
                    {
                        var nestedApprovalRequired = TryExtractApprovalRequired(innerEx);
                        if (nestedApprovalRequired != null)
                        {
                            return nestedApprovalRequired;
                        }
                    }
                }

                if (ex.InnerException != null)
                {
                    var nestedApprovalRequired = TryExtractApprovalRequired(ex.InnerException);
                    if (nestedApprovalRequired != null)
                    {
                        return nestedApprovalRequired;
                    }
                }
            }

            return null;
        }

        private static string NormalizeRejectedValue(JsValue rejectedValue)
        {
            // Null and undefined are named literally so the error never ends in an empty string.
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

            // An exception with a blank message falls through to JSON serialisation, and to
            // ToString if serialisation fails.
            if (rejectedObject is Exception ex && !string.IsNullOrWhiteSpace(ex.Message))
            {
                return ex.Message;
            }

            if (rejectedObject is string message)
            {
                return message;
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

        /// <summary>
        /// Arguments of the ad-hoc form, read from the model's JSON by these lowercase names.
        /// </summary>
        [Ixrovik.PreserveNames]
        public class Args
        {
            [JsonProperty("script")]
            public string Script { get; set; }

            [JsonProperty("variables")]
            public Dictionary<string, object> Variables { get; set; }
        }

        /// <summary>
        /// Output payload of a run. Result holds the script's return value, and Logs holds the
        /// captured console lines.
        /// </summary>
        [Ixrovik.PreserveNames]
        public class ExecuteJavaScriptResultDto
        {
            [JsonProperty("result")]
            public object Result { get; set; }

            [JsonProperty("logs")]
            public List<string> Logs { get; set; }
        }
    }
}
