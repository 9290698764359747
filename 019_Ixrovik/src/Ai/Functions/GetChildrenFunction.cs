/*
 * Lists the direct children of a content item as lightweight stubs for an AI agent. ExecuteAsync
 * parses the arguments and fixes the language and version. It locates the parent by itemId first
 * and path second, then asks the children provider for the child items. For limited preview users
 * the list is narrowed through the access service before each child is serialized as a
 * ChildItemDto with no field data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    public class GetChildrenFunction : BaseAgentFunction
    {
        private readonly IChildrenProvider _childrenProvider;
        private readonly IAgentAccessService _agentAccessService;

        public GetChildrenFunction(ITraceLog traceLog, IChildrenProvider childrenProvider, IAgentAccessService agentAccessService)
            : base(traceLog)
        {
            _childrenProvider = childrenProvider;
            _agentAccessService = agentAccessService;
        }
        public override string FunctionName => "get-children";
        public override string Description => "Returns basic information about child items of a parent item. Accepts either itemId (GUID) or path. Returns item stubs without field data. Do not use for interacting with page content. Use component functions instead.";
        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Deserialized from the call's JSON; every member is optional, but ExecuteAsync needs at
        /// least itemId or path.
        /// </summary>
        public class GetChildrenArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            /// <summary>
            /// Nullable so that an absent version, like 0 or a negative number, falls through to
            /// the latest version.
            /// </summary>
            [JsonProperty("version")]
            public int? Version { get; set; }
        }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The ID (GUID) of the parent item"
                    },
                    ["path"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. The Sitecore path of the parent item (e.g. /sitecore/content/...)"
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Language of the parent item (defaults to current page language)"
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Version of the parent item (0 for latest, defaults to current page version)"
                    }
                }
            });
        }

        /// <summary>
        /// Returns null, meaning no result, when the call is incomplete, the arguments are blank or
        /// they fail to parse. All other outcomes are a ToolCallResult.
        /// </summary>
        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            var getChildrenArgs = ParseFunctionArgs<GetChildrenArgs>(args);
            if (getChildrenArgs == null) return null;

            var database = Factory.GetDatabase("master");

            // A blank language falls back to "en".
            var language = !string.IsNullOrWhiteSpace(getChildrenArgs.Language)
                ? Language.Parse(getChildrenArgs.Language)
                : Language.Parse("en");

            // Only a positive number selects a specific version: 3 loads version 3, while 0 or
            // null loads Version.Latest.
            var version = getChildrenArgs.Version.HasValue && getChildrenArgs.Version.Value > 0
                ? Sitecore.Data.Version.Parse(getChildrenArgs.Version.Value)
                : Sitecore.Data.Version.Latest;

            Item parentItem = null;
            string identifier = null;
            string attemptedItemId = null;
            string attemptedPath = null;

            // itemId is tried first, and path only when the itemId lookup found nothing. Both go
            // through GetItemByIdOrPath, so either argument may hold an ID or a path. identifier
            // keeps the last value tried.
            if (!string.IsNullOrWhiteSpace(getChildrenArgs.ItemId))
            {
                attemptedItemId = getChildrenArgs.ItemId;
                parentItem = GetItemByIdOrPath(database, attemptedItemId, language, version);
                identifier = attemptedItemId;
            }

            if (parentItem == null && !string.IsNullOrWhiteSpace(getChildrenArgs.Path))
            {
                attemptedPath = getChildrenArgs.Path;
                parentItem = GetItemByIdOrPath(database, attemptedPath, language, version);
                identifier = attemptedPath;
            }

            // This check comes after the lookups and only fires when neither argument was given; a
            // given but unresolvable value reaches the not-found error instead.
            if (string.IsNullOrWhiteSpace(attemptedItemId) && string.IsNullOrWhiteSpace(attemptedPath))
            {
                return new ToolCallResult { Error = "Either itemId or path is required" };
            }

            // When both values were tried and differ, both are listed: itemId "{A}" and path
            // "/sitecore/x" give "Parent item not found: {A}, /sitecore/x". With one value, or two
            // identical ones, identifier is shown alone.
            if (parentItem == null)
            {
                var attemptedIdentifiers = new[] { attemptedItemId, attemptedPath }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct()
                    .ToArray();

                var attemptedSummary = attemptedIdentifiers.Length > 1
                    ? string.Join(", ", attemptedIdentifiers)
                    : identifier;

                return new ToolCallResult { Error = $"Parent item not found: {attemptedSummary}" };
            }

            // Materialized so the count checks and the reassignment after filtering work on a
            // fixed list.
            var children = _childrenProvider.GetChildren(parentItem).ToList();

            // For limited preview users each child is sent as an ID, language and version
            // descriptor. Children are then kept only if their ID string appears among the
            // authorized descriptors; matching ignores language and version.
            if (context?.Session?.User?.IsLimitedPreviewUser == true && children.Count > 0)
            {
                var childDescriptors = children.Select(child => new ItemDescriptor
                {
                    Id = child.ID.ToString(),
                    Language = child.Language.Name,
                    Version = child.Version.Number
                }).ToList();

                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(childDescriptors);
                var authorizedIds = new HashSet<string>(authorizedDescriptors.Select(d => d.Id));

                children = children.Where(child => authorizedIds.Contains(child.ID.ToString())).ToList();
            }

            // An empty JSON array is returned rather than an error when there are no children,
            // including when filtering removed them all.
            if (children.Count == 0)
            {
                return new ToolCallResult { Json = "[]" };
            }

            // Each stub holds the GUID, name, template name, a layout flag from Helper.HasLayout
            // and whether the child has children of its own.
            var childrenData = children.Select(child => new ChildItemDto
            {
                Id = child.ID.Guid,
                Name = child.Name,
                TemplateName = child.TemplateName,
                HasLayout = Helper.HasLayout(child),
                HasChildren = child.HasChildren
            }).ToList();

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(childrenData)
            };
        }
    }
}
