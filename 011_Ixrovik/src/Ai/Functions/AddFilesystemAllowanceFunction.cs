/*
 * Lets an agent register standing filesystem allowances on a path and its subtree, so later file
 * tool calls need no separate permission. ExecuteAsync parses the arguments and normalizes the
 * path and the requested operation types. It rejects the request if any type breaks path
 * confinement, and otherwise writes one allowance per type to the injected store. GetApprovalInfo
 * repeats the same parsing, normalization and confinement checks to build the approval summary and
 * risk level. Both paths share NormalizeOperationTypes, so the set described for approval matches
 * the set that is granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class AddFilesystemAllowanceFunction : BaseAgentFunction
    {
        /// <summary>
        /// Accepted operation types, compared without regard to case, where "*" is the wildcard.
        /// The enum in GetParametersAsync lists the same four values and must stay in step with
        /// this set.
        /// </summary>
        private static readonly HashSet<string> SupportedOperationTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "read",
            "write",
            "execute",
            "*"
        };

        /// <summary>
        /// Receives one RegisterPathAllowanceAsync call per granted type; nothing else in this
        /// class reads from it.
        /// </summary>
        private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;

        public AddFilesystemAllowanceFunction(IFilesystemAllowanceStore filesystemAllowanceStore, ITraceLog traceLog)
            : base(traceLog)
        {
            _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new ArgumentNullException(nameof(filesystemAllowanceStore));
        }

        public override string FunctionName => "add-filesystem-allowance";

        public override string Description => "Grant upfront filesystem allowances for read, write, execute, or wildcard operations on a target path so later file tool calls can proceed without separate permission requests. Use this before working in a new directory or file subtree.";

        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Marks the function as needing approval in autonomous mode; GetApprovalInfo supplies the
        /// text and risk shown for that approval.
        /// </summary>
        public override bool RequiresApprovalInAutonomousMode => true;

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["path"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The absolute or relative filesystem path whose subtree should receive the allowance."
                    },
                    ["operationTypes"] = new GptFunctionParameter
                    {
                        type = "array",
                        description = "Optional list of filesystem operation types to allow for the path subtree. Defaults to read.",
                        items = new ArrayItems
                        {
                            type = "string",
                            Enum = new List<string>
                            {
                                "read",
                                "write",
                                "execute",
                                "*"
                            }
                        }
                    }
                },
                required = new List<string> { "path" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Arguments that are still streaming produce a null result, so only the complete call
            // is acted on.
            if (!isComplete)
                return null;

            // The agent supplies the id and project id that every allowance is registered under,
            // so nothing can be granted without it.
            if (context?.Agent == null)
                return new ToolCallResult { Error = "No agent context available." };

            var parsedArgs = ParseFunctionArgs<AddFilesystemAllowanceArgs>(args);
            if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Path))
                return new ToolCallResult { Error = "Invalid arguments. Provide path and optional operation types." };

            // The normalized path, not the raw input, is what gets checked and stored. A path that
            // normalizes to blank is rejected here.
            var normalizedPath = FilesystemPathHelper.NormalizePath(parsedArgs.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
                return new ToolCallResult { Error = $"Invalid filesystem path: {parsedArgs.Path}" };

            List<string> operationTypes;
            try
            {
                // An unsupported type arrives as an ArgumentException and becomes an error result
                // with its message, e.g. "Unsupported operation types: delete".
                operationTypes = NormalizeOperationTypes(parsedArgs);
            }
            catch (ArgumentException ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }
            // Every type is checked before any is stored, so a request that fails confinement for
            // one type registers nothing.
            foreach (var operationType in operationTypes)
            {
                var confinementError = FilesystemPathHelper.GetConfinementError(normalizedPath, operationType);
                if (confinementError != null)
                {
                    return new ToolCallResult { Error = confinementError };
                }
            }

            // Records who granted the allowance: the calling user's name, else the session user's
            // name, else the agent's user id.
            var grantedBy = user?.Name ?? context?.Session?.User?.Name ?? context.Agent.UserId;
            // One awaited store call per type, run one after another. For ["read", "write"] two
            // allowances are registered for the same path.
            foreach (var operationType in operationTypes)
            {
                await _filesystemAllowanceStore.RegisterPathAllowanceAsync(
                    context.Agent.Id,
                    normalizedPath,
                    context.Agent.ProjectId,
                    operationType,
                    grantedBy,
                    "user");
            }

            // ["*"] reads "wildcard (*)", and any other list is joined, e.g. "read, write".
            // Normalization collapses any list containing "*" to just ["*"], so this
            // single-element test covers every wildcard case.
            var operationSummary = operationTypes.Count == 1 && operationTypes[0] == "*"
                ? "wildcard (*)"
                : string.Join(", ", operationTypes);

            // The JSON echoes both the raw path as given and the normalized path that was stored,
            // together with the final type list.
            return new ToolCallResult
            {
                Message = $"Granted {operationSummary} filesystem allowance for '{normalizedPath}' and its descendants.",
                Json = JsonConvert.SerializeObject(new AddFilesystemAllowanceResult
                {
                    Path = parsedArgs.Path,
                    NormalizedPath = normalizedPath,
                    OperationTypes = operationTypes
                })
            };
        }

        /// <summary>
        /// Builds the approval prompt from the same arguments without touching the store. Any
        /// exception is turned into a generic medium-risk Required result.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(
            string args,
            AgentFunctionCallContext context,
            bool isComplete)
        {
            // Until the arguments are complete, the status stays Pending, since the path and types
            // are not yet known.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate the requested filesystem allowance."
                };
            }

            try
            {
                var parsedArgs = ParseFunctionArgs<AddFilesystemAllowanceArgs>(args);
                // A missing path still yields Required with medium risk rather than an error;
                // ExecuteAsync later rejects the same input.
                if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Path))
                {
                    return new ApprovalInfo
                    {
                        Status = global::ApprovalStatus.Required,
                        Summary = "This will grant an upfront filesystem allowance for future tool calls (required parameters are missing).",
                        RiskLevel = "medium"
                    };
                }

                var normalizedPath = FilesystemPathHelper.NormalizePath(parsedArgs.Path);
                // An unsupported type is not handled on its own here. Its ArgumentException falls
                // to the catch below and produces the generic summary.
                var operationTypes = NormalizeOperationTypes(parsedArgs);

                // Confinement is checked only when the path normalizes to something; otherwise the
                // summary falls back to the raw path.
                if (!string.IsNullOrWhiteSpace(normalizedPath))
                {
                    foreach (var operationType in operationTypes)
                    {
                        var confinementError = FilesystemPathHelper.GetConfinementError(normalizedPath, operationType);
                        if (confinementError != null)
                        {
                            // A confinement error ends evaluation with NotRequired and the error
                            // as the summary. ExecuteAsync runs the same check and returns that
                            // same error.
                            return new ApprovalInfo
                            {
                                Status = global::ApprovalStatus.NotRequired,
                                Summary = confinementError
                            };
                        }
                    }
                }

                var operationDescription = operationTypes.Count == 1 && operationTypes[0] == "*"
                    ? "wildcard (*)"
                    : string.Join(", ", operationTypes);

                // Risk is high only for the wildcard grant and medium for any explicit list.
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Required,
                    Summary = $"This will grant the agent {operationDescription} filesystem allowance for '{normalizedPath ?? parsedArgs.Path}' and its descendants, so future file tool calls in that subtree can proceed without separate approval prompts.",
                    RiskLevel = operationTypes.Contains("*") ? "high" : "medium"
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<AddFilesystemAllowanceFunction>($"Error in GetApprovalInfo: {ex.Message}", ex);
                return new ApprovalInfo
                {
                    Status = global::ApprovalStatus.Required,
                    Summary = "This will grant an upfront filesystem allowance for future tool calls.",
                    RiskLevel = "medium"
                };
            }
        }

        /// <summary>
        /// Turns the requested types into the list to grant. Entries are trimmed, lowercased and
        /// de-duplicated, and blank or missing input defaults to ["read"]. Any "*" collapses the
        /// result to ["*"]; otherwise an unknown type throws. Example: [" Read", "read", "WRITE"]
        /// gives ["read", "write"], and ["write", "*"] gives ["*"].
        /// </summary>
        private static List<string> NormalizeOperationTypes(AddFilesystemAllowanceArgs parsedArgs)
        {
            if (parsedArgs == null)
                return new List<string> { "read" };

            var operationTypes = (parsedArgs.OperationTypes ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!operationTypes.Any())
                return new List<string> { "read" };

            // The wildcard check comes before validation, so ["*", "delete"] returns ["*"] without
            // an error.
            if (operationTypes.Contains("*"))
                return new List<string> { "*" };

            var invalidTypes = operationTypes
                .Where(x => !SupportedOperationTypes.Contains(x))
                .ToList();

            // All unsupported entries are named in one message, e.g. ["delete", "list"] gives
            // "Unsupported operation types: delete, list".
            if (invalidTypes.Any())
                throw new ArgumentException($"Unsupported operation types: {string.Join(", ", invalidTypes)}");

            return operationTypes;
        }

        /// <summary>
        /// JSON shape of the tool arguments. When operationTypes is absent, NormalizeOperationTypes
        /// defaults it to read.
        /// </summary>
        private class AddFilesystemAllowanceArgs
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("operationTypes")]
            public List<string> OperationTypes { get; set; }
        }

        /// <summary>
        /// JSON shape of the success payload placed in ToolCallResult.Json.
        /// </summary>
        [PreserveNames]
        private class AddFilesystemAllowanceResult
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("normalizedPath")]
            public string NormalizedPath { get; set; }

            [JsonProperty("operationTypes")]
            public List<string> OperationTypes { get; set; }
        }
    }
}
