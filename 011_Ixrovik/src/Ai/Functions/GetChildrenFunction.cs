/*
 * Serves the "get-children" agent tool, which lists the children of one exactly addressed parent
 * item. A completed call is checked against GetChildrenArgumentsContract and the attribute list.
 * The parent is then looked up and must match the requested store, language and version. Read
 * access is checked against a reader set that is built once and reused for every item. Children
 * are loaded at the parent's resolved version, kept only at the same store and language and when
 * readable, and narrowed again through the access service for limited preview session users. Each
 * child that remains becomes a JSON object led by its coordinate, with the requested attribute
 * properties after it.
 */
using Newtonsoft.Json.Linq;
using Ixrovik.Agents.Allowances;
using Ixrovik.Ai.Clients;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content.Security;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class GetChildrenFunction : BaseAgentFunction
    {
        /// <summary>
        /// Used only to narrow children for limited preview session users.
        /// </summary>
        private readonly IAgentAccessService _agentAccessService;

        public GetChildrenFunction(
            ITraceLog traceLog,
            IAgentAccessService agentAccessService)
            : base(traceLog)
        {
            _agentAccessService = agentAccessService;
        }

        public override string FunctionName => "get-children";

        public override string Description =>
            "Returns basic information and exact coordinates for child items of one exact parent coordinate. " +
            "Requires coordinateVersion 1, store, itemId, language and version; version 0 selects the latest parent version. " +
            "Paths and legacy incomplete calls are inactive: resolve paths via search first. " +
            "Returns bounded item stubs without field data; use attributes to choose additional metadata. " +
            "Do not use for interacting with page content. Use component functions instead.";

        public override string DefaultFolderName => "Content";

        /// <summary>
        /// Only the five coordinate fields are required; when "attributes" is omitted, the schema
        /// built from ChildDefaults applies.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Required coordinate contract version. Must be 1.",
                    },
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required exact content store identity. Never infer this from the current editor.",
                    },
                    ["itemId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "The ID (GUID) of the parent item",
                    },
                    ["language"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required exact language/locale of the parent item.",
                    },
                    ["version"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Required nonnegative parent version. Use 0 for latest.",
                    },
                    ["attributes"] = ItemStubAttributeMapper.CreateParameter(ItemStubAttributes.ChildDefaults),
                },
                required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" },
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Streaming partial calls produce no result; nothing is read until the arguments are
            // complete.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return new ToolCallResult { Error = "get-children requires one versioned parent coordinate" };

            // The contract's error text is returned to the model unchanged as the tool error.
            if (!GetChildrenArgumentsContract.TryParse(args, out var functionArgs, out var contractError))
                return new ToolCallResult { Error = contractError };

            // Attribute names are validated before any content read, so an invalid attribute list
            // costs no lookup.
            var attributeResult = ItemStubAttributes.Parse(functionArgs.Attributes, ItemStubAttributes.ChildDefaults);
            if (attributeResult.Error != null)
                return new ToolCallResult { Error = attributeResult.Error };

            var coordinate = functionArgs.Parent;
            // Precondition: coordinate.ItemId must be a GUID string, because Guid.Parse throws on
            // anything else.
            var parentId = Guid.Parse(coordinate.ItemId);
            var parent = ContractAgentReads.Describe(coordinate.Store, parentId, coordinate.Language, coordinate.Version);
            // A requested version of 0 accepts whatever version Describe returned. For example,
            // request 0 and get version 3: this passes. Request 2 and get version 3: this fails
            // with "not found".
            if (!MatchesRequestedParent(parent, coordinate, parentId))
                return new ToolCallResult { Error = "Parent item not found at the exact requested coordinate" };

            // The same reader set gates the parent here and each child below, so the two checks
            // stay consistent.
            var readers = AgentToolReadGate.SiblingReadersOf(context, user);
            if (!CanRead(parent, readers))
                return new ToolCallResult { Error = "Access denied" };

            // This uses parent.Id and parent.Version, not the requested values, so a request for
            // version 0 loads children against the concrete resolved version.
            var children = await ContractAgentReads.ChildrenAsync(coordinate.Store, parent.Id, coordinate.Language, parent.Version);
            // A null list gives the same error as a parent mismatch; an empty list is not null and
            // continues to the empty-array result.
            if (children == null)
                return new ToolCallResult { Error = "Parent item not found at the exact requested coordinate" };
            // This drops rows with an empty id, a negative version, or a store or language that
            // differs ordinally from the request, and then any row the readers may not read.
            children = children.Where(child => HasExactReturnedCoordinate(child, coordinate.Store, coordinate.Language))
                .Where(child => CanRead(child, readers))
                .ToList();

            // This applies only when the session user is a limited preview user and there is
            // something to filter; the service is then called once with all children.
            if (context?.Session?.User?.IsLimitedPreviewUser == true && children.Count > 0)
            {
                var authorizedDescriptors = await _agentAccessService.FilterAuthorizedItems(children
                    .Select(child => child.ToItemDescriptor())
                    .ToList());

                // A child survives only if some descriptor matches its GUID (parsed, so formatting
                // differences in the id string do not matter), its store, its language and its
                // version. A null descriptor list removes every child.
                children = children
                    .Where(child => authorizedDescriptors != null && authorizedDescriptors.Any(descriptor =>
                        descriptor != null
                        && Guid.TryParse(descriptor.Id, out var descriptorId)
                        && descriptorId == child.Id
                        && string.Equals(descriptor.Database, child.StoreId, StringComparison.Ordinal)
                        && string.Equals(descriptor.Language, child.Locale, StringComparison.Ordinal)
                        && descriptor.Version == child.Version))
                    .ToList();
            }

            // An empty result is returned as a JSON empty array, not as an error.
            if (children.Count == 0)
                return new ToolCallResult { Json = "[]" };

            var result = children.Select(child => ProjectChild(child, attributeResult.Attributes)).ToList();
            return new ToolCallResult
            {
                Json = Newtonsoft.Json.JsonConvert.SerializeObject(result)
            };
        }

        private static bool CanRead(AgentItemRow item, IReadOnlyList<string> readers)
        {
            return AgentToolReadGate.MayReadAll(item, readers);
        }

        /// <summary>
        /// The item must exist, carry the parsed GUID and a non-negative version, and match store
        /// and language ordinally. The version must be equal unless 0 was requested.
        /// </summary>
        private static bool MatchesRequestedParent(
            AgentItemRow item,
            LoadItemArgumentsContract.Arguments coordinate,
            Guid parentId)
        {
            return item != null
                && item.Id == parentId
                && item.Version >= 0
                && string.Equals(item.StoreId, coordinate.Store, StringComparison.Ordinal)
                && string.Equals(item.Locale, coordinate.Language, StringComparison.Ordinal)
                && (coordinate.Version == 0 || item.Version == coordinate.Version);
        }

        private static bool HasExactReturnedCoordinate(AgentItemRow child, string store, string language)
        {
            return child != null
                && child.Id != Guid.Empty
                && child.Version >= 0
                && string.Equals(child.StoreId, store, StringComparison.Ordinal)
                && string.Equals(child.Locale, language, StringComparison.Ordinal);
        }

        /// <summary>
        /// The five coordinate keys are written first. A projected attribute property whose name
        /// matches one of them is skipped, so the item's own coordinate always wins. For example,
        /// an attribute projection that yields "id" is dropped.
        /// </summary>
        private JObject ProjectChild(AgentItemRow child, IReadOnlyList<string> attributes)
        {
            var result = new JObject
            {
                ["coordinateVersion"] = 1,
                ["store"] = child.StoreId,
                ["id"] = child.Id,
                ["language"] = child.Locale,
                ["version"] = child.Version,
            };
            // HasLayout and ResolveIcon are handed to the mapper as callbacks, each keyed by the
            // child's full coordinate.
            var projectedProperties = ItemStubAttributeMapper.Project(child, attributes, HasLayout, ResolveIcon)
                .Properties()
                .Where(property => result.Property(property.Name) == null);
            foreach (var property in projectedProperties)
                result.Add(property.Name, property.Value);
            return result;
        }

        /// <summary>
        /// Checks layout at the child's exact store, id, locale and version, not at the parent's
        /// coordinate.
        /// </summary>
        private bool HasLayout(AgentItemRow item)
        {
            return ItemStubProjectionSupport.HasLayout(
                item.StoreId,
                item.Id,
                item.Locale,
                item.Version);
        }

        /// <summary>
        /// Resolves the icon at the child's exact coordinate, in the same way as HasLayout.
        /// </summary>
        private string ResolveIcon(AgentItemRow item)
        {
            return ItemStubProjectionSupport.ResolveIcon(
                item.StoreId,
                item.Id,
                item.Locale,
                item.Version);
        }
    }
}
