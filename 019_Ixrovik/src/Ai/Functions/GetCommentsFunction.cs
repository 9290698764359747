/*
 * Returns all comments attached to one page for an AI agent. ExecuteAsync validates the page ID,
 * loads the page from "master" in the requested language and version, and denies limited preview
 * users whose page the access service does not authorize. It then serializes the comments from
 * CommentsService with System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Reviews;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using System.Text.Json;

namespace Ixrovik.Ai.Functions
{
    public class GetCommentsFunction : BaseAgentFunction
    {
        private readonly CommentsService _commentsService;
        private readonly IAgentAccessService _agentAccessService;

        public GetCommentsFunction(ITraceLog traceLog, CommentsService commentsService, IAgentAccessService agentAccessService)
            : base(traceLog)
        {
            _commentsService = commentsService;
            _agentAccessService = agentAccessService;
        }
        public override string FunctionName => "get-comments";
        public override string Description => "Get all comments for the specified page";
        public override string DefaultFolderName => "Collaboration";

        public class GetCommentsFunctionArgs
        {
            public string PageId { get; set; }
            public string PageLanguage { get; set; }
            /// <summary>
            /// Non-nullable, so an omitted version deserializes as 0 and selects the latest
            /// version.
            /// </summary>
            public int PageVersion { get; set; }
        }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["pageId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Page ID."
                    },
                    ["pageLanguage"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Page language."
                    },
                    ["pageVersion"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Required. Version of the page (0 for latest)."
                    }
                },
                required = new List<string> { "pageId", "pageLanguage", "pageVersion" }
            });
        }

        /// <summary>
        /// Unlike the other checks, an incomplete call returns null. Unparseable arguments and an
        /// empty pageId both produce the same "pageId is required" error.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete) return null;

            var functionArgs = ParseFunctionArgs<GetCommentsFunctionArgs>(args);
            if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.PageId)) return new ToolCallResult { Error = "pageId is required" };

            if (!ID.TryParse(functionArgs.PageId, out var pageId)) return new ToolCallResult { Error = "Invalid pageId format" };

            var database = Factory.GetDatabase("master");
            // A missing language falls back to "en"; the version rule matches the schema, with 0
            // or less meaning latest.
            var lang = Language.Parse(functionArgs.PageLanguage ?? "en");
            var version = functionArgs.PageVersion > 0 ? Sitecore.Data.Version.Parse(functionArgs.PageVersion) : Sitecore.Data.Version.Latest;

            // A page missing in that language or version is reported as not found instead of
            // falling back to another version.
            var pageItem = database.GetItem(pageId, lang, version);
            if (pageItem == null) return new ToolCallResult { Error = "Page not found" };

            // Limited preview users are checked with a single descriptor for the loaded page; an
            // empty authorized set means access is denied before any comment is read.
            if (context?.Session?.User?.IsLimitedPreviewUser == true)
            {
                var itemDescriptor = new Operations.ItemDescriptor
                {
                    Id = pageItem.ID.ToString(),
                    Language = pageItem.Language.Name,
                    Version = pageItem.Version.Number
                };

                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(new[] { itemDescriptor });
                
                if (!authorizedDescriptors.Any())
                {
                    return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
                }
            }

            // Comments are fetched for the page item as loaded, so the resolved language and
            // version are passed along with it.
            var comments = await _commentsService.GetCommentsForMainItemAsync(pageItem);

            return new ToolCallResult { Json = JsonSerializer.Serialize(comments) };
        }
    }
}
