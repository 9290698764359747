/*
 * Exposes an agent tool that records filesystem allowances for the calling agent on a path and all
 * its descendants, stored through the injected IFilesystemAllowanceStore. ExecuteAsync parses the
 * JSON arguments and normalizes the path with FilesystemPathHelper. It rejects the path when the
 * helper reports a confinement error, then normalizes the requested operation types and registers
 * one allowance per type. GetApprovalInfo repeats the same parsing, normalization and confinement
 * steps to build its summary, and both methods rely on NormalizeOperationTypes and its read
 * default. A wildcard request collapses to a single "*" entry and raises the approval risk level
 * to high.
 */
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    public class AddFilesystemAllowanceFunction : BaseAgentFunction
    {
        private readonly IFilesystemAllowanceStore _filesystemAllowanceStore;

        /// <summary>
        /// Values reaching this lookup are already lowercased. "*" is listed, but a wildcard
        /// request returns before the lookup runs.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SupportedOperationTypes = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "read",
            "write",
            "execute",
            "*"
        };

        public AddFilesystemAllowanceFunction(
            IFilesystemAllowanceStore filesystemAllowanceStore,
            ITraceLog traceLog)
            : base(traceLog)
        {
            // The store is mandatory, so a null store fails at construction rather than at the
            // first grant.
            _filesystemAllowanceStore = filesystemAllowanceStore ?? throw new System.ArgumentNullException(nameof(filesystemAllowanceStore));
        }

        public override string FunctionName => "add-filesystem-allowance";
        public override string Description => "Grant upfront filesystem allowances for read, write, execute, or wildcard operations on a target path so later file tool calls can proceed without separate permission requests. Use this before working in a new directory or file subtree.";
        public override string DefaultFolderName => "Agents";

        /// <summary>
        /// Only path is required. The enum on operationTypes lists the same four values as
        /// SupportedOperationTypes, so the two must be kept in step when a type is added.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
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
                            Enum = new System.Collections.Generic.List<string> { "read", "write", "execute", "*" }
                        }
                    }
                },
                required = new System.Collections.Generic.List<string> { "path" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Streaming calls arrive with partial arguments, and returning null defers all work
            // until the arguments are complete.
            if (!isComplete)
                return null;

            // Every registration needs the agent's Id and ProjectId, so nothing is attempted
            // without an agent.
            if (context?.Agent == null)
                return new ToolCallResult { Error = "No agent context available." };

            var parsedArgs = ParseFunctionArgs<AddFilesystemAllowanceArgs>(args);
            // A null parse result means the JSON could not be read into
            // AddFilesystemAllowanceArgs. A blank path is rejected the same way.
            if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Path))
                return new ToolCallResult { Error = "Invalid arguments. Provide path and optional operation types." };

            // A blank result from normalization is treated as an invalid path, and the error
            // echoes the raw input.
            var normalizedPath = FilesystemPathHelper.NormalizePath(parsedArgs.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
                return new ToolCallResult { Error = "Invalid filesystem path: " + parsedArgs.Path };

            // Any non-null message from the helper blocks the grant and is returned unchanged as
            // the error text.
            var confinementError = FilesystemPathHelper.GetConfinementError(normalizedPath);
            if (confinementError != null)
                return new ToolCallResult { Error = confinementError };

            List<string> operationTypes;
            // NormalizeOperationTypes signals unsupported values with ArgumentException. Catching
            // it here turns that into an error result before any allowance is stored.
            try
            {
                operationTypes = NormalizeOperationTypes(parsedArgs);
            }
            catch (ArgumentException ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            // The granter is the explicit user's name, else the session user's name, else the
            // agent's UserId. Context cannot be null here because of the earlier agent check.
            var grantedBy = user?.Name ?? context?.Session?.User?.Name ?? context.Agent.UserId;
            // Each type gets its own store call, awaited in order: ["read", "write"] yields two
            // registrations, while a wildcard yields a single "*" registration. An exception from
            // the store is not caught, so registrations made before it stay in place.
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

            // For the message, ["*"] gives "wildcard (*)" and ["read", "write"] gives "read,
            // write".
            var scopeLabel = operationTypes.Count == 1 && operationTypes[0] == "*"
                ? "wildcard (*)"
                : string.Join(", ", operationTypes);

            // The Json echoes the raw path next to the normalized one, so the caller can see how
            // its input was rewritten.
            return new ToolCallResult
            {
                Message = "Granted " + scopeLabel + " filesystem allowance for '" + normalizedPath + "' and its descendants.",
                Json = JsonConvert.SerializeObject(new AddFilesystemAllowanceResult
                {
                    Path = parsedArgs.Path,
                    NormalizedPath = normalizedPath,
                    OperationTypes = operationTypes
                })
            };
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // The same streaming rule as ExecuteAsync applies: nothing is evaluated until the
            // arguments are complete.
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate the requested filesystem allowance."
                };
            }

            try
            {
                var parsedArgs = ParseFunctionArgs<AddFilesystemAllowanceArgs>(args);
                // Missing arguments still require approval at medium risk, and ExecuteAsync will
                // then reject the call.
                if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Path))
                {
                    return new ApprovalInfo
                    {
                        Status = ApprovalStatus.Required,
                        Summary = "This will grant an upfront filesystem allowance for future tool calls (required parameters are missing).",
                        RiskLevel = "medium"
                    };
                }

                var normalizedPath = FilesystemPathHelper.NormalizePath(parsedArgs.Path);
                // When normalization yields a blank path, the confinement check is skipped and the
                // summary falls back to the raw path.
                if (!string.IsNullOrWhiteSpace(normalizedPath))
                {
                    var confinementError = FilesystemPathHelper.GetConfinementError(normalizedPath);
                    if (confinementError != null)
                    {
                        // A path the helper rejects needs no approval, because ExecuteAsync
                        // returns the same confinement error without granting anything. The error
                        // text is shown as the summary.
                        return new ApprovalInfo
                        {
                            Status = ApprovalStatus.NotRequired,
                            Summary = confinementError
                        };
                    }
                }

                // This call throws ArgumentException for unsupported types. The catch below then
                // returns the generic medium-risk summary instead of a scoped one.
                var operationTypes = NormalizeOperationTypes(parsedArgs);
                var scope = operationTypes.Count == 1 && operationTypes[0] == "*"
                    ? "wildcard (*)"
                    : string.Join(", ", operationTypes);

                // Wildcard is the only case rated high, and after normalization "*" can only
                // appear as the sole entry.
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will grant the agent " + scope + " filesystem allowance for '" + (normalizedPath ?? parsedArgs.Path) + "' and its descendants, so future file tool calls in that subtree can proceed without separate approval prompts.",
                    RiskLevel = operationTypes.Contains("*") ? "high" : "medium"
                };
            }
            catch (Exception ex)
            {
                // The failure is logged through the base TraceLog, and approval still defaults to
                // Required, so an error here still leads to a prompt.
                TraceLog.Error<AddFilesystemAllowanceFunction>("Error in GetApprovalInfo: " + ex.Message, ex);
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = "This will grant an upfront filesystem allowance for future tool calls.",
                    RiskLevel = "medium"
                };
            }
        }

        private static List<string> NormalizeOperationTypes(AddFilesystemAllowanceArgs parsedArgs)
        {
            // Null arguments fall back to read-only access, matching the default stated in the
            // schema.
            if (parsedArgs == null)
                return new List<string> { "read" };

            // Blank entries are dropped, then the rest are trimmed, lowercased and deduplicated in
            // first-seen order: [" Write", "write", "", "READ"] becomes ["write", "read"].
            var normalized = (parsedArgs.OperationTypes ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An absent or all-blank list also means read.
            if (!normalized.Any())
                return new List<string> { "read" };

            // A wildcard absorbs everything else: ["read", "*", "bogus"] returns ["*"] without
            // reporting "bogus".
            if (normalized.Contains("*"))
                return new List<string> { "*" };

            // All unsupported values are reported together, e.g. ["read", "delete", "list"] throws
            // "Unsupported operation types: delete, list".
            var unsupported = normalized.Where(x => !SupportedOperationTypes.Contains(x)).ToList();
            if (unsupported.Any())
                throw new ArgumentException("Unsupported operation types: " + string.Join(", ", unsupported));

            return normalized;
        }

        /// <summary>
        /// Deserialization target for the tool arguments, with keys matching the names declared in
        /// GetParametersAsync.
        /// </summary>
        private class AddFilesystemAllowanceArgs
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("operationTypes")]
            public List<string> OperationTypes { get; set; }
        }
        /// <summary>
        /// Shape of the Json returned by ExecuteAsync after a successful grant.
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
