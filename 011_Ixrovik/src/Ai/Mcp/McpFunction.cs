namespace Ixrovik.Ai.Mcp
{
    using Ixrovik.Agents;
    using Ixrovik.Ai.Clients;
    using Ixrovik.Ai.Functions;
    using Ixrovik.Operations;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;

    /// <summary>
    /// Agent tool that forwards a call to one tool on an MCP server. Instances with state come from
    /// McpService.GenerateMcpFunction.
    /// </summary>
    public class McpFunction : BaseAgentFunction
    {
        public static readonly string McpFolderName = "Mcp";
        public static readonly Guid TemplateId = Guid.Parse("{b7c4e9f2-6a8d-4d21-b5e7-3f8c9d2a1e4b}");

        private readonly string _functionName;
        private readonly string _itemName;
        private readonly string _functionNameDescribtion;
        private readonly GptFunctionParameters _functionParameters;
        private readonly McpServer _server;
        private readonly McpService _mcpService;
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;

        //-----------------------------------------------------
        // Constructor
        //-----------------------------------------------------

        public McpFunction(IAgentRepository agentRepository, ITraceLog traceLog) : base(traceLog)
        {
            
        }

        /// <summary>
        /// functionName is the server's own tool name, sent in tools/call. itemName is the
        /// "{server}-{tool}" item name exposed to the agent, so equal tool names on different
        /// servers stay distinct.
        /// </summary>
        public McpFunction(ITraceLog traceLog, string functionName, string itemName, string functionDescribtion, GptFunctionParameters functionParameters, McpServer mcpServer, McpService mcpService, IFilesystemAllowanceService filesystemAllowanceService) : base(traceLog)
        {
            _functionName = functionName;
            _itemName = itemName;
            _functionNameDescribtion = functionDescribtion;
            _functionParameters = functionParameters;
            _server = mcpServer;
            _mcpService = mcpService;
            _filesystemAllowanceService = filesystemAllowanceService;
        }

        //-----------------------------------------------------
        // Properties
        //-----------------------------------------------------

        public override string FunctionName => _itemName;

        public override string Description => _functionNameDescribtion;

        public override string DefaultFolderName => McpFolderName;

        public override Guid ToolTemplateId => TemplateId;

        //-----------------------------------------------------
        // Methods
        //-----------------------------------------------------

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(_functionParameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Parsed once; the same dictionary drives the path check and the call. Malformed JSON
            // throws, and a non-object root makes EnumerateObject throw.
            var argsDictionary = ConvertArgumentStringToDictionary(args);

            // Path checks run only when both the allowance service and an agent are present;
            // otherwise the call goes straight to the server.
            if (_filesystemAllowanceService != null && context?.Agent != null)
            {
                var requestedPaths = FilesystemPathArgumentInspector.CollectPaths(argsDictionary);
                if (requestedPaths.Any())
                {
                    // The operation type is inferred from the tool's names, description and
                    // arguments, so it is the same value reported in the denial message.
                    var operationType = FilesystemPathArgumentInspector.InferOperationType(
                        _functionName,
                        _itemName,
                        _functionNameDescribtion,
                        argsDictionary);

                    var unauthorizedPaths = await _filesystemAllowanceService.GetUnauthorizedPathsAsync(
                        context.Agent,
                        requestedPaths,
                        operationType);

                    // The tool is not called when any path is denied. Only the first denied path
                    // is named in the error.
                    if (unauthorizedPaths.Any())
                    {
                        return new ToolCallResult
                        {
                            Error = $"Filesystem access denied for path '{unauthorizedPaths.First()}'. Add a matching filesystem allowance with '{operationType}' permission to the agent profile or a loaded skill."
                        };
                    }
                }
            }

            // A new client is created per call, which means a fresh SSE connection and handshake
            // each time.
            var client = await _mcpService.CreateMcpClientAsync(_server);
            if (client == null)
            {
                return new ToolCallResult
                {
                    Message = $"Unable to connect to MCP server '{_server.Name}'. The server may be unavailable or unreachable.",
                    Error = "Remote Tool Call Failed"
                };
            }
            var result = await client.CallToolAsync(_functionName, argsDictionary);
            return new ToolCallResult()
            {
                Message = result.Content.ToString()
            };
        }

        /// <summary>
        /// Calls to MCP tools never require approval.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete = true)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.NotRequired,
            };
        }

        //---------------------------------------------
        // Helper Methods
        //---------------------------------------------

        private IReadOnlyDictionary<string, object> ConvertArgumentStringToDictionary(string args)
        {
            // Empty or whitespace args become an empty dictionary, sent to the server as {}.
            if (string.IsNullOrWhiteSpace(args))
                return new Dictionary<string, object>();

            using var doc = JsonDocument.Parse(args);
            return ConvertJsonElementToDictionary(doc.RootElement);
        }

        private Dictionary<string, object> ConvertJsonElementToDictionary(JsonElement element)
        {
            var dictionary = new Dictionary<string, object>();
            
            foreach (var property in element.EnumerateObject())
            {
                dictionary[property.Name] = ConvertJsonElement(property.Value);
            }
            
            return dictionary;
        }

        private object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return ConvertJsonElementToDictionary(element);
                case JsonValueKind.Array:
                    // Arrays become List<object> with elements converted recursively.
                    return element.EnumerateArray().Select(ConvertJsonElement).ToList();
                case JsonValueKind.Number:
                    // Integers that fit in a long stay long. Others such as 1.5 or 1e30 become
                    // double.
                    if (element.TryGetInt64(out long longValue))
                        return longValue;
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    // Only String reaches here; every other kind is handled above.
                    return element.GetString();
            }
        }
    }
}
