/*
 * Serves the agent tool that returns the suggested edits attached to one content page, filtered to
 * what the requesting viewer may see. A call passes a chain of guards in order: complete
 * arguments, a page id that parses as a GUID, a viewer account that exists, a page that resolves
 * to an item record, read access to that page, and, for limited preview users, an in-scope check
 * by the agent access service. The loaded suggestions are then filtered one by one, on read access
 * to each suggestion's own target item and on the feedback visibility policy. The survivors are
 * serialized whole, and any failed guard returns an error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.SuggestedEdits;
using Ixrovik.Security;
using Ixrovik.Users;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

public class GetSuggestionsFunction : BaseAgentFunction
{
    private readonly SuggestedEditsService _suggestedEditsService;
    private readonly SuggestedEditsStore _suggestedEditsStore;
    private readonly IAgentAccessService _agentAccessService;

    public GetSuggestionsFunction(ITraceLog traceLog, SuggestedEditsService suggestedEditsService,
        SuggestedEditsStore suggestedEditsStore, IAgentAccessService agentAccessService) : base(traceLog)
    {
        _suggestedEditsService = suggestedEditsService;
        _suggestedEditsStore = suggestedEditsStore;
        _agentAccessService = agentAccessService;
    }

    public override string FunctionName => "get-suggestions";

    public override string Description => "Get all suggested edits for the specified page";

    public override string DefaultFolderName => "Collaboration";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "pageStore", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required exact page store id."
                    }
                },
                {
                    "pageId",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Page ID."
                    }
                },
                {
                    "pageLanguage",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Page language."
                    }
                },
                {
                    "pageVersion",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Required. Concrete page version; 0 is Current for unversioned content."
                    }
                }
            },
            required = new List<string> { "pageStore", "pageId", "pageLanguage", "pageVersion" }
        });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, Operations.User? user = null)
    {
        if (!isComplete)
        {
            return null;
        }

        // Only pageId is checked for presence here. Store, language and version are left to the
        // page resolution below, which decides whether they name an item.
        var functionArgs = ParseFunctionArgs<GetSuggestionsFunctionArgs>(args);
        if (functionArgs == null || string.IsNullOrWhiteSpace(functionArgs.PageId))
        {
            return new ToolCallResult { Error = "pageId is required" };
        }

        // Surrounding whitespace and braces are stripped before parsing, so a braced GUID with
        // spaces around it parses to the same value as the bare GUID.
        var pageText = functionArgs.PageId.Trim().Trim('{', '}');
        if (!Guid.TryParse(pageText, out var pageGuid))
        {
            return new ToolCallResult { Error = "Invalid pageId format" };
        }

        // The viewer is resolved from the session user's name and the optional user's name, then
        // qualified into an account name. The call is refused unless that account exists, because
        // the visibility filter below needs its administrator flag.
        var viewerUserId = ExecutionIdentityResolver.ResolveFeedbackViewerUserId(context?.Session?.User?.Name, user?.Name);
        if (string.IsNullOrWhiteSpace(viewerUserId))
        {
            return new ToolCallResult { Error = "Unable to resolve the user requesting feedback" };
        }

        var viewerAccount = AccountNames.Qualify(viewerUserId);
        var viewer = ContentSubjects.ExistsAccount(viewerAccount) ? ContentSubjects.DescribeAccount(viewerAccount) : null;
        if (viewer == null)
        {
            return new ToolCallResult { Error = "Unable to resolve the account requesting feedback" };
        }

        // The page arguments are resolved into a single item record. Its store, item id, locale
        // and version, rather than the raw arguments, drive every later check and the store query.
        var pageItem = SuggestedEditIdentity.Resolve(functionArgs.PageStore, pageGuid, functionArgs.PageLanguage, functionArgs.PageVersion);
        if (pageItem == null)
        {
            return new ToolCallResult { Error = "Page not found" };
        }

        if (!HasSuggestionAccess(pageItem, context, user, ContentAccessRight.Read))
        {
            return new ToolCallResult { Error = "Access denied" };
        }

        var session = context?.Session;
        // Either the session user or the passed user being flagged as a limited preview user
        // triggers the scope check. The item id is sent in braced form, and an empty filtered
        // result refuses the call.
        if (session?.User?.IsLimitedPreviewUser == true || user?.IsLimitedPreviewUser == true)
        {
            var limitedAgentItemAccess = await _agentAccessService.FilterAuthorizedItems(
                new[]{ new ItemDescriptor
                {
                    Id = ContentIdFormat.Braced(pageItem.ItemId),
                    Database = pageItem.StoreId,
                    Language = pageItem.Locale,
                    Version = pageItem.Version
                } });
            if (!limitedAgentItemAccess.Any())
            {
                return new ToolCallResult
                {
                    Error = "Access denied - page is not in review scope for limited preview user"
                };
            }
        }

        // Suggestions are loaded by the resolved page's store, item, locale and version.
        var suggestions = await _suggestedEditsStore.GetSuggestedEditsByMainItemAsync(
            pageItem.StoreId, pageItem.ItemId, pageItem.Locale, pageItem.Version);
        // Write access to the page is computed once and shared by every suggestion's visibility
        // decision.
        var hasWriteAccess = HasSuggestionAccess(pageItem, context, user, ContentAccessRight.Write);
        // A suggestion survives only if three things hold: its identity is qualified, its own
        // target item resolves and is readable by the caller, and the visibility policy admits it
        // for this viewer. A target that fails to resolve is dropped, because HasSuggestionAccess
        // returns false for a null item.
        suggestions = suggestions.Where(suggestion =>
            SuggestedEditIdentity.IsQualified(suggestion)
            && HasSuggestionAccess(SuggestedEditIdentity.Resolve(suggestion.TargetStore, suggestion.ItemId,
                suggestion.ItemLanguage, suggestion.ItemVersion), context, user, ContentAccessRight.Read)
            && FeedbackVisibilityPolicy.IsVisible(viewer.IsAdministrator, hasWriteAccess, false,
                suggestion.Author, viewerUserId)).ToList();

        // The filtered suggestion objects are serialized as they are, without projection, and
        // null-valued properties are omitted.
        var result = JsonConvert.SerializeObject(suggestions, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });
        return new ToolCallResult { Json = result };
    }

    /// <summary>
    /// Grants nothing for a null item or one without a store id. Otherwise it asks whether the
    /// account of the resolved execution identity holds the given right on that exact store, item,
    /// locale and version.
    /// </summary>
    private bool HasSuggestionAccess(Ixrovik.Operations.ContractRow item, AgentFunctionCallContext? context, Operations.User? user, ContentAccessRight right)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.StoreId)) return false;
        var identity = AgentToolExecutionIdentity.Resolve(context, user);
        return AgentAccess.MayAs(right, item.StoreId, item.ItemId, item.Locale, item.Version, identity.AccountName, true);
    }

    /// <summary>
    /// Deserialization target for the tool arguments. PageVersion is a plain int, so an omitted
    /// value arrives as 0.
    /// </summary>
    public class GetSuggestionsFunctionArgs
    {
        public string PageId { get; set; }
        public string? PageStore { get; set; }
        public string? PageLanguage { get; set; }
        public int PageVersion { get; set; }
    }
}
