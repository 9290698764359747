/*
 * Implements the "move-components" agent tool, which moves one component to an exact placeholder
 * and index on a declared page. GetParametersAsync advertises the argument schema.
 * TryParseArguments enforces that schema strictly, both during execution and through
 * TryValidatePersistedArguments for stored JSON. ExecuteAsync resolves the page and its components
 * provider, reads the layout expectation whose revision and anchor feed the operation, checks the
 * placeholder and the schema restriction guard, and submits a MoveComponentsOperation through
 * EditService. Failures come back as ToolCallResult errors, a revision conflict included, and the
 * write is recorded with LayoutWritten only after success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents.Execution;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    public class MoveComponentsFunction : BaseAgentFunction
    {
        /// <summary>
        /// Resolves the components provider for the target page's component reference, once per
        /// execution.
        /// </summary>
        private readonly ComponentsProviderFactory _componentsProviderFactory;
        private readonly EditService _editService;
        /// <summary>
        /// Decides whether a component's type may be placed in the destination placeholder of the
        /// page.
        /// </summary>
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;

        public MoveComponentsFunction(
            ITraceLog traceLog,
            ComponentsProviderFactory componentsProviderFactory,
            EditService editService,
            ISchemaRestrictionGuard schemaRestrictionGuard)
            : base(traceLog)
        {
            _componentsProviderFactory = componentsProviderFactory;
            _editService = editService;
            _schemaRestrictionGuard = schemaRestrictionGuard;
        }

        public override string FunctionName => "move-components";
        public override string Description => "Moves components to a specific placeholder / index.";

        public override string DefaultFolderName => "Components";

        /// <summary>
        /// The schema combines the contract's coordinate properties with itemIds, placeholder and
        /// index; the required list starts from RequiredCoordinateFields and appends those three.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var props = new Dictionary<string, GptFunctionParameter>();
            PageMutationArgumentsContract.AddSchemaProperties(props);
            props["itemIds"] = new GptFunctionParameter
            {
                type = "array",
                items = new ArrayItems { type = "string" },
                description = "Exactly one opaque component UID owned by the declared page.",
            };
            props["placeholder"] = new GptFunctionParameter
            {
                type = "string",
                description = "Exact destination placeholder key from the declared page; aliases are not accepted.",
            };
            props["index"] = new GptFunctionParameter
            {
                type = "integer",
                description = "Zero-based position within the placeholder, or -1 to append.",
            };

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = props,
                required = new List<string>(PageMutationArgumentsContract.RequiredCoordinateFields)
                {
                    "itemIds", "placeholder", "index",
                },
            });
        }

        /// <summary>
        /// Runs the same parser as ExecuteAsync and discards the parsed value, so stored arguments
        /// pass only if they would also parse at execution.
        /// </summary>
        public static bool TryValidatePersistedArguments(string json, out string error)
            => TryParseArguments(json, out _, out error);

        private static bool TryParseArguments(
            string json,
            out MoveComponentsFunctionArgs parsed,
            out string error)
        {
            parsed = null;
            // The contract parse yields the page coordinate and the root JSON object that every
            // check below inspects.
            if (!PageMutationArgumentsContract.TryParse(
                    json,
                    out var page,
                    out var root,
                    out error))
            {
                return false;
            }

            // Any property other than the coordinate fields and the three move fields fails the
            // whole call.
            if (!PageMutationArgumentsContract.HasOnlyProperties(
                    root,
                    PageMutationArgumentsContract.CoordinateFields.Concat(
                        new[] { "itemIds", "placeholder", "index" }),
                    out error))
            {
                return false;
            }

            // HasCanonicalProperty supplies its own error when it fails; the fallback message
            // covers only a present value that is not an array.
            if (!PageMutationArgumentsContract.HasCanonicalProperty(root, "itemIds", out var itemIdsToken, out error) ||
                itemIdsToken.Type != JTokenType.Array)
            {
                error = error ?? "itemIds must be an array containing exactly one opaque component UID";
                return false;
            }

            // Entries are type-checked before ToObject, so only JSON strings reach the conversion.
            if (itemIdsToken.Children().Any(item => item.Type != JTokenType.String))
            {
                error = "Every itemIds entry must be a string";
                return false;
            }

            var itemIds = itemIdsToken.ToObject<string[]>();
            // Exactly one id, with no leading or trailing whitespace and no NUL character; for
            // example [" abc"] or ["a","b"] is rejected.
            if (itemIds == null || itemIds.Length != 1 ||
                string.IsNullOrWhiteSpace(itemIds[0]) ||
                itemIds[0] != itemIds[0].Trim() ||
                itemIds[0].IndexOf('\0') >= 0)
            {
                error = "itemIds must contain exactly one non-empty opaque component UID";
                return false;
            }

            if (!PageMutationArgumentsContract.HasCanonicalProperty(root, "placeholder", out var placeholderToken, out error))
            {
                return false;
            }

            // The placeholder gets the same blank, whitespace and NUL checks as the id; whether it
            // belongs to the page is checked only in ExecuteAsync.
            var placeholder = PageMutationArgumentsContract.ExactString(root, "placeholder");
            if (string.IsNullOrWhiteSpace(placeholder) || placeholder != placeholder.Trim() || placeholder.IndexOf('\0') >= 0)
            {
                error = "An exact non-empty placeholder key is required";
                return false;
            }

            // The token must be a JSON integer, so 2.0 fails; parsing into a long lets a value
            // like 3000000000 fail the range check instead of overflowing, which leaves -1 through
            // int.MaxValue.
            if (!PageMutationArgumentsContract.HasCanonicalProperty(root, "index", out var indexToken, out error) ||
                indexToken.Type != JTokenType.Integer ||
                !long.TryParse(indexToken.ToString(), out var index) ||
                index < -1 || index > int.MaxValue)
            {
                error = error ?? "index must be an integer greater than or equal to -1";
                return false;
            }

            // The bounds checked above make the int cast lossless.
            parsed = new MoveComponentsFunctionArgs
            {
                Page = page,
                ItemIds = itemIds,
                Placeholder = placeholder,
                Index = (int)index,
            };
            return true;
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // Null means no result yet for arguments still being streamed; parsing waits for the
            // complete text.
            if (!isComplete)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "One exact page mutation argument object is required" };
            }

            if (!TryParseArguments(args, out var functionArgs, out var parseFailure))
            {
                return new ToolCallResult { Error = parseFailure };
            }

            // Null covers both a missing page and a coordinate that now resolves to different
            // content.
            var targetPageItem = PageMutationArgumentsContract.ReadExactPage(functionArgs.Page);
            if (targetPageItem == null)
            {
                return new ToolCallResult
                {
                    Error = "The exact page coordinate is unavailable or resolved to different content",
                };
            }

            // A null factory also ends up here, through the null-conditional call.
            var componentsProvider = _componentsProviderFactory?.GetProviderForPage(
                ContractComponentReferences.ToComponentReference(targetPageItem));
            if (componentsProvider == null)
            {
                return new ToolCallResult { Error = "Cannot create components provider for the specified page" };
            }

            // On success the expectation supplies the revision used as ExpectedRevision, the
            // anchor and the components as read; on failure only the failure text comes back.
            var (expectation, failure) = await PageMutationArgumentsContract.LayoutReadAsync(
                functionArgs.Page,
                targetPageItem.Name,
                () => componentsProvider);
            if (expectation == null)
            {
                return new ToolCallResult { Error = failure };
            }

            // The destination must be one of this page's own placeholder keys, as
            // PagePlaceholderKeys.IsOfPage decides.
            if (!IsExactPlaceholder(componentsProvider, functionArgs.Placeholder))
            {
                return new ToolCallResult { Error = "Placeholder is invalid" };
            }

            var movingIds = functionArgs.ItemIds;
            // The parser guarantees a single id, but the loop checks each one; the first missing
            // or disallowed component returns an error before anything is written.
            foreach (var itemId in movingIds)
            {
                var component = componentsProvider.GetComponent(itemId);
                if (component == null)
                {
                    return new ToolCallResult
                    {
                        Error = $"Component '{itemId}' was not found on the target page.",
                    };
                }

                // The component's rendering item id, or Guid.Empty when it has none, goes to the
                // guard together with the destination placeholder key and the component type.
                var placeholderId = component.RenderingItem?.Id ?? Guid.Empty;
                if (!_schemaRestrictionGuard.IsComponentTypeAllowed(
                        ContractComponentReferences.ToComponentReference(targetPageItem),
                        targetPageItem.TypeKey,
                        functionArgs.Placeholder,
                        placeholderId,
                        component.Type,
                        out var restrictionError))
                {
                    return new ToolCallResult
                    {
                        Error = $"Component '{itemId}' cannot be moved: {restrictionError}",
                    };
                }
            }

            // Besides the move itself, the operation carries the page coordinate, the revision
            // from the read and the layout layer that the arguments declared.
            var op = new MoveComponentsOperation
            {
                Id = callId,
                Type = "move-component",
                User = user,
                MainItem = targetPageItem.ToItemDescriptor(),
                ComponentIds = new List<string>(movingIds),
                PlaceholderKey = functionArgs.Placeholder,
                PlaceholderIndex = functionArgs.Index,
                ExpectedCoordinate = functionArgs.Page.ToCoordinate(),
                ExpectedRevision = expectation.Revision,
                ExpectedLayoutKind = functionArgs.Page.LayoutLayer,
                ToolCallId = context?.CurrentToolCall?.ToolCallId,
            };
            // AsEditorLayoutWrite receives the same revision as ExpectedRevision and runs before
            // the composition base is attached.
            UnfencedAgentSave.AsEditorLayoutWrite(op, expectation.Revision);

            // The anchor comes from the expectation for the destination placeholder, index and
            // moved id, and is reused both in the composition base and in the record written after
            // success.
            var moved = movingIds[0];
            var anchor = expectation.AnchorFor(functionArgs.Placeholder, functionArgs.Index, moved);

            var componentsAsRead = PageMutationArgumentsContract.ComponentsAsRead(
                expectation,
                movingIds,
                null);
            // When ComponentsAsRead returns null, the operation is sent without a CompositionBase.
            if (componentsAsRead != null)
            {
                op.CompositionBase = new CompositionBase
                {
                    After = anchor,
                    Components = componentsAsRead,
                };
            }

            string result;
            try
            {
                // Failure comes back either as a non-empty string or as
                // ContentRevisionConflictException; any other exception is not caught here and
                // propagates to the caller.
                result = await _editService.Execute(
                    op,
                    context.Session,
                    false,
                    true,
                    false,
                    default(CancellationToken));
            }
            catch (ContentRevisionConflictException conflict)
            {
                // AgentWriteBasis builds the error text from the conflict and a
                // page-changed-since-read message for the page's name.
                return new ToolCallResult
                {
                    Error = AgentWriteBasis.Words(
                        conflict,
                        AgentWriteBasis.PageChangedSinceRead(targetPageItem.Name)),
                };
            }

            if (!string.IsNullOrEmpty(result))
            {
                return new ToolCallResult { Error = result };
            }

            // The write is recorded only after EditService returned no error, with a Moved note
            // that holds the id, the placeholder and the anchor.
            PageMutationArgumentsContract.LayoutWritten(
                functionArgs.Page,
                op,
                AgentWriteBasis.Moved(moved, functionArgs.Placeholder, anchor));
            return new ToolCallResult
            {
                Message = "Components moved.",
            };
        }

        private static bool IsExactPlaceholder(IComponentsProvider provider, string placeholder)
            => PagePlaceholderKeys.IsOfPage(provider, placeholder);

		/// <summary>
		/// Parsed form of the arguments; TryParseArguments assigns every property, so the Index
		/// default of -1 matters only for instances built some other way.
		/// </summary>
		public class MoveComponentsFunctionArgs
		{
            public PageMutationArgumentsContract.Arguments Page { get; set; }

			[JsonProperty("itemIds")]
			public string[] ItemIds { get; set; }

			[JsonProperty("placeholder")]
			public string Placeholder { get; set; }

			[JsonProperty("index")]
			public int Index { get; set; } = -1;

		}
	}
}
