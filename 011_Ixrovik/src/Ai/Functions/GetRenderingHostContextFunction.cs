/*
 * Resolves rendering host and source root information for one page in answer to an agent tool
 * call. ExecuteAsync hands the raw arguments to CaptureToolArgumentsContract, which reports
 * whether an explicit page coordinate was given; if none was, the target page is built from the
 * agent context. An optional site name replaces the page's site before
 * IRenderingHostSourceContextService.Resolve runs. The resolved object is returned as indented
 * JSON, with a message that reports the source root path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class GetRenderingHostContextFunction : BaseAgentFunction
    {
        /// <summary>
        /// Performs the actual host and source-root resolution for a page context.
        /// </summary>
        private readonly IRenderingHostSourceContextService _renderingHostSourceContextService;

        public GetRenderingHostContextFunction(
            IRenderingHostSourceContextService renderingHostSourceContextService,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _renderingHostSourceContextService = renderingHostSourceContextService;
        }

        public override string FunctionName => "get-rendering-host-context";
        public override string Description => "Resolves the actual rendering host URL and local source root for a page, including the recommended write allowance request. Uses the exact current editor page coordinate when all five coordinate arguments are omitted.";
        public override string DefaultFolderName => "General";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // No required list is sent; the five coordinate arguments go together or are all left
            // out, and siteName is independent of them.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Capture coordinate schema version; use 1 with store, itemId, language, and version. Omit all five to use current agent context."
                    },
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Exact content store identity. Required with coordinateVersion 1, itemId, language, and version."
                    },
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Page item ID. Required with coordinateVersion 1, store, language, and version; omit all five to use current agent context."
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Exact page language. Required with coordinateVersion 1, store, itemId, and version."
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Exact page version selector (0 means latest). Required with coordinateVersion 1, store, itemId, and language."
                    },
                    ["siteName"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional site name to use while resolving the rendering host."
                    }
                }
            });
        }

        /// <summary>
        /// Works synchronously and wraps each result in Task.FromResult.
        /// </summary>
        public override Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // A partial call returns null without parsing anything.
            if (!isComplete)
            {
                return Task.FromResult<ToolCallResult>(null);
            }

            // The parser's own error text is passed back unchanged when the arguments are
            // rejected.
            if (!CaptureToolArgumentsContract.TryParseGetRenderingHostContext(
                args,
                out var arguments,
                out var explicitCapturedPage,
                out var usesExplicitCoordinate,
                out var error))
            {
                return Task.FromResult<ToolCallResult>(new ToolCallResult
                {
                    Error = error
                });
            }

            // An explicit coordinate wins; otherwise the target page comes from the agent context.
            var targetPageContext = usesExplicitCoordinate
                ? explicitCapturedPage
                : RenderingHostAgentContextHelper.BuildTargetContext(context?.Agent?.Context);

            // The error message depends on whether the missing page came from an explicit
            // coordinate or from the agent context.
            if (targetPageContext == null)
            {
                return Task.FromResult<ToolCallResult>(new ToolCallResult
                {
                    Error = usesExplicitCoordinate
                        ? "coordinateVersion 1, store, itemId, language, and a nonnegative version must all be supplied as an exact page coordinate."
                        : "No exact current editor page coordinate is available in agent context."
                });
            }

            // A non-blank siteName is trimmed and written onto the page context in place,
            // whichever source that context came from.
            if (!string.IsNullOrWhiteSpace(arguments.SiteName))
            {
                targetPageContext.Site = arguments.SiteName.Trim();
            }

            var context_ = _renderingHostSourceContextService.Resolve(targetPageContext);

            // A null resolve result and a blank SourceRootPath both produce the "no usable source
            // root" message, and the result is still a success.
            var message = string.IsNullOrWhiteSpace(context_?.SourceRootPath)
                ? "Resolved rendering host context, but no usable source root path is configured."
                : "Resolved rendering host source root: " + context_.SourceRootPath;

            // The resolved object is serialized as is, so a null result produces the JSON text
            // "null".
            return Task.FromResult<ToolCallResult>(new ToolCallResult
            {
                Message = message,
                Json = JsonConvert.SerializeObject(context_, Formatting.Indented)
            });
        }
    }
}
