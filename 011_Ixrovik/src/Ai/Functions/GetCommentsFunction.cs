/*
 * Serves the "get-comments" agent tool, which returns the comments on one exactly addressed page,
 * filtered for the requesting viewer. The call must give a parsable page id, a viewer resolvable
 * to an existing account, and an explicit store, language and non-negative version. The page found
 * must match these exactly. The viewer needs read access, and limited preview users also need the
 * page to be in scope with the access service. Loaded comments go through one of two visibility
 * paths, depending on whether CommentIdentity classes them as native. The result is serialized
 * with null properties omitted.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Reviews;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents.Allowances;
using Ixrovik.Agents;
using Ixrovik.Content;
using Ixrovik.Content.Security;
using Ixrovik.Operations;
using Ixrovik.Security;
using Ixrovik.Users;

namespace Ixrovik.Ai.Functions
{
    public class GetCommentsFunction : BaseAgentFunction
    {
        private readonly CommentsService _commentsService;
        /// <summary>
        /// Used only for the limited preview scope check on the page.
        /// </summary>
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

        /// <summary>
        /// All four page fields are required, and the version is taken literally: 0 names a version
        /// and is not read as "latest".
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["pageStore"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Explicit stable content store ID."
                    },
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
                        description = "Required. Exact version of the page (0 is Current0, never latest)."
                    }
                },
                required = new List<string> { "pageStore", "pageId", "pageLanguage", "pageVersion" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
                return null;

            // Both an unparsable argument object and an empty PageId give the same "pageId is
            // required" error.
            var functionArgs = ParseFunctionArgs<GetCommentsFunctionArgs>(args);
            if (functionArgs == null || String.IsNullOrWhiteSpace(functionArgs.PageId))
                return new ToolCallResult { Error = "pageId is required" };

            Guid parsedPageId;
            // Whitespace is trimmed first and then braces, so " {guid} " and "guid" both parse to
            // the same id.
            if (!Guid.TryParse(functionArgs.PageId.Trim().Trim('{', '}'), out parsedPageId))
                return new ToolCallResult { Error = "Invalid pageId format" };

            // The resolver receives both the session user name and the user parameter's name; an
            // empty result stops the call before any content read.
            var viewerUserId = ExecutionIdentityResolver.ResolveFeedbackViewerUserId(context?.Session?.User?.Name, user?.Name);
            if (String.IsNullOrWhiteSpace(viewerUserId))
                return new ToolCallResult { Error = "Unable to resolve the user requesting feedback" };
            var viewerAccount = AccountNames.Qualify(viewerUserId);
            // The viewer is null unless the qualified account exists, and a null viewer ends the
            // call.
            ContentSubject viewer = ContentSubjects.ExistsAccount(viewerAccount) ? ContentSubjects.DescribeAccount(viewerAccount) : null;
            if (viewer is null) return new ToolCallResult { Error = "Unable to resolve the account requesting feedback" };

            var language = functionArgs.PageLanguage;
            var pageStore = functionArgs.PageStore;
            // The pattern both rejects a missing version and binds it. For example, a null or -1
            // version gives this error, while 0 passes as an exact version.
            if (!CommentIdentity.IsStore(pageStore) || !CommentIdentity.IsLanguage(language)
                || functionArgs.PageVersion is not int pageVersion || pageVersion < 0)
                return new ToolCallResult { Error = "An explicit store, locale and exact version are required." };
            var pageItem = ContractAgentReads.Describe(pageStore, parsedPageId, language, pageVersion);
            // The returned page's store, language and version must equal the request exactly;
            // otherwise the page is reported as not found.
            if (pageItem?.Store != functionArgs.PageStore || pageItem.Language != language || pageItem.Version != pageVersion)
                return new ToolCallResult { Error = "Page not found" };

            if (!HasExplicitItemAccess(pageItem, context, user, ContentAccessRight.Read))
                return new ToolCallResult { Error = "Access denied" };

            // Limited preview users: filter by scope
            if ((context?.Session?.User?.IsLimitedPreviewUser == true) || (user?.IsLimitedPreviewUser == true))
            {
                // The descriptor carries the page's resolved values, with the id in braced form.
                var pageDescriptor = new ItemDescriptor
                {
                    Id = Utils.ContentIdFormat.Braced(pageItem.Id),
                    Database = pageItem.Store,
                    Language = pageItem.Language,
                    Version = pageItem.Version
                };

                // Unlike GetChildrenFunction, this check also applies when only the user parameter
                // is a limited preview user. An empty authorized set denies the whole call.
                var authorizedPages = await _agentAccessService.FilterAuthorizedItems(new[] { pageDescriptor });
                if (!authorizedPages.Any())
                    return new ToolCallResult { Error = "Access denied - page is not in review scope for limited preview user" };
            }

            // Comments are fetched by the page's resolved identity, not by the raw arguments.
            var comments = await _commentsService.GetCommentsForMainItemAsync(pageItem.Store, pageItem.Id, pageItem.Language, pageItem.Version);

            // Write access is computed once and passed to FeedbackVisibilityPolicy for every
            // comment that is not native.
            var hasWriteAccess = HasExplicitItemAccess(pageItem, context, user, ContentAccessRight.Write);
            var viewerPerson = viewer.Acting();
            // Native comments go only through NativeVisibleToViewer. Other comments must pass all
            // three checks: the read-only rule, FeedbackVisibilityPolicy, and
            // LocalTargetVisibleToViewer. Under the read-only rule, a read-only comment is shown
            // only to an administrator or to its author, compared ignoring case.
            comments = comments.Where(comment => CommentIdentity.IsNative(comment)
                ? NativeVisibleToViewer(comment, viewer.IsAdministrator, viewerUserId, context, user, viewerPerson)
                : (!comment.IsReadOnly || viewer.IsAdministrator || string.Equals(comment.Author, viewerUserId, StringComparison.OrdinalIgnoreCase))
                  && FeedbackVisibilityPolicy.IsVisible(viewer.IsAdministrator, hasWriteAccess, false, comment.Author, viewerUserId)
                  && LocalTargetVisibleToViewer(comment, viewer.IsAdministrator, context, user, viewerPerson)).ToList();

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(comments, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })
            };
        }

        /// <summary>
        /// A confirmed native comment is judged by read access to its main item at version 0. An
        /// unconfirmed one is visible only to its author.
        /// </summary>
        internal static bool NativeVisibleToViewer(
            Comment comment,
            bool isAdministrator,
            string viewerUserId,
            AgentFunctionCallContext context,
            User user,
            ActingSubject viewerPerson = null)
        {
            return CommentIdentity.IsConfirmedNative(comment)
                ? ViewerMayRead(comment.MainItemStore, comment.MainItemId, comment.Language, 0, isAdministrator, context, user, viewerPerson)
                : CommentIdentity.IsAuthor(comment, viewerUserId);
        }

        /// <summary>
        /// Targets whose kind is not "content" are always visible. The same holds when neither the
        /// target store nor the main store offers comment threads. Otherwise both ItemId and
        /// TargetVersion must be present and the viewer must be able to read that exact target.
        /// </summary>
        internal static bool LocalTargetVisibleToViewer(
            Comment comment,
            bool isAdministrator,
            AgentFunctionCallContext context,
            User user,
            ActingSubject viewerPerson = null)
        {
            if (comment.TargetKind != "content")
                return true;

            if (!CommentThreads.Offers(comment.TargetStore) && !CommentThreads.Offers(comment.MainItemStore))
                return true;

            return comment.ItemId.HasValue
                   && comment.TargetVersion.HasValue
                   && ViewerMayRead(
                       comment.TargetStore,
                       comment.ItemId.Value,
                       comment.TargetLanguage,
                       comment.TargetVersion.Value,
                       isAdministrator,
                       context,
                       user,
                       viewerPerson);
        }

        /// <summary>
        /// An administrator bypasses checks only on stores without per-person answers. On a
        /// restricted store, everyone needs explicit read access plus a holding reader view for a
        /// non-null acting person. For example, an administrator reading a restricted store still
        /// goes through both checks.
        /// </summary>
        private static bool ViewerMayRead(string store, Guid id, string locale, int version, bool isAdministrator, AgentFunctionCallContext context, User user, ActingSubject viewerPerson)
        {
            var restricted = CommentEntryAdmission.AnswersPerPerson(store);
            if (isAdministrator && !restricted)
                return true;
            if (!HasExplicitItemAccess(store, id, locale, version, context, user, ContentAccessRight.Read))
                return false;
            return !restricted || (viewerPerson is not null && CommentEntryAdmission.ReaderViewHolds(store, id, locale, viewerPerson));
        }

        /// <summary>
        /// PageVersion is nullable so that a missing version can be told apart from an explicit 0.
        /// </summary>
        public class GetCommentsFunctionArgs
        {
            public string PageId { get; set; }
            public string PageStore { get; set; }
            public string PageLanguage { get; set; }
            public int? PageVersion { get; set; }
        }
    }
}
