/*
 * Runs the agent function that posts a comment, or a reply, on an exact page version or on one of
 * its content items, components or fields. ExecuteAsync parses and checks the arguments. For a
 * reply, it copies the parent comment's targeting. It then reads the main page and target at their
 * exact store, language and version, and checks access to each. A field is looked up first on the
 * target and, if it isn't there, on the data sources of the page's components. The method then
 * builds a Comment and saves it through either the agent write path or the plain service call.
 * Finally it links any inline screenshot images and returns a message or an error as a
 * ToolCallResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;

using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Security;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Settings;
using Ixrovik.Users;

using System.Text.Json;
using Newtonsoft.Json;

using Microsoft.Extensions.DependencyInjection;
using Ixrovik.ComponentProviders;
using Ixrovik.Models;
using Ixrovik.Security;
using Ixrovik.Search;
using Ixrovik.Settings;


namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Exposed to the agent as "add-comment". GetParametersAsync describes the arguments that
    /// ExecuteAsync later parses into AddCommentArgs.
    /// </summary>
    public class AddCommentFunction : BaseAgentFunction
    {
        private readonly CommentsService _commentsService;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional; when null, screenshots in the comment text are not linked to the saved
        /// comment.
        /// </summary>
        private readonly CommentImagesStore _commentImagesStore;
        /// <summary>
        /// Optional; when null, EnumeratePageComponents yields nothing, so a field that isn't on
        /// the target item cannot be found on the page's components.
        /// </summary>
        private readonly Ixrovik.ComponentProviders.ComponentsProviderFactory _componentsProviderFactory;

        /// <summary>
        /// The image store and components provider factory default to null, so callers that omit
        /// them get a function that still saves comments but skips image linking and component
        /// field lookup.
        /// </summary>
        public AddCommentFunction(CommentsService commentsService, IxrovikSettings ixrovikSettings, Ixrovik.ITraceLog traceLog, CommentImagesStore? commentImagesStore = null, Ixrovik.ComponentProviders.ComponentsProviderFactory? componentsProviderFactory = null)
            : base(traceLog)
        {
            _commentsService = commentsService;
            _ixrovikSettings = ixrovikSettings;
            _commentImagesStore = commentImagesStore;
            _componentsProviderFactory = componentsProviderFactory;
        }

        // A field asked for by name only is looked for on the data sources of the page's components. Matches are
        // items the user's agent profile is allowed to read; each is reported by its component's name, or by the
        // item's name when the component has none.
        private async Task<FieldResolution> ResolveFieldOnPageComponentsAsync(AgentItemRow mainItem, AgentItemRow targetItem, string fieldIdentifier, AgentFunctionCallContext context, Ixrovik.Operations.User user)
        {
            var matches = new List<(AgentItemRow item, Ixrovik.Content.Contracts.ContentTypeFieldView typeField, string component)>();
            // Data sources are tracked by id so one shared by several components is checked once,
            // and it is reported under the first component that uses it.
            var seen = new HashSet<Guid>();

            foreach (var component in EnumeratePageComponents(mainItem))
            {
                var dataSource = component?.DataSourceItem;
                // Components without a data source, with an empty id, or whose data source was
                // already checked are skipped.
                if (dataSource == null || dataSource.Id == Guid.Empty || !seen.Add(dataSource.Id))
                    continue;

                // A blank store or language on the data source falls back to the main page's store
                // and locale.
                var dataSourceStore = string.IsNullOrWhiteSpace(dataSource.StoreId) ? mainItem.StoreId : dataSource.StoreId;
                var dataSourceLanguage = string.IsNullOrWhiteSpace(dataSource.Language) ? mainItem.Locale : dataSource.Language;
                // A positive version reads that exact version; a version of 0 or less goes through
                // Describe with no version.
                var dataSourceItem = dataSource.Version > 0
                    ? ContractAgentReads.ExactItem(dataSourceStore, dataSource.Id, dataSourceLanguage, dataSource.Version)
                    : ContractAgentReads.Describe(dataSourceStore, dataSource.Id, dataSourceLanguage);
                // A data source that can't be read, or that the agent profile can't explicitly
                // access, is left out of the matches, so it never appears in an error message
                // either.
                if (dataSourceItem == null
                    || !HasExplicitItemAccess(dataSourceItem, context, user))
                    continue;

                var typeField = FieldOfType(dataSourceItem, fieldIdentifier);
                if (typeField == null)
                    continue;

                matches.Add((dataSourceItem, typeField, string.IsNullOrWhiteSpace(component!.Name) ? dataSourceItem.Name : component.Name));
            }

            // Shared prefix of both error messages, e.g. "'Title' is not a field of Home
            // ({guid})".
            var notFound = $"'{fieldIdentifier}' is not a field of {targetItem.Name} ({targetItem.Id})";

            if (matches.Count == 0)
            {
                return new FieldResolution
                {
                    Error = notFound + ", and no component on the page has that field. Omit the field to comment on the item itself, or pass the itemId of the component that has the field."
                };
            }

            // Several fields may share a name. When the agent's context says exactly which one was seen, stay with it.
            if (context?.Agent?.Context?.Field is { } seenField)
            {
                // Both sides go through NormalizeId so ids written in different GUID formats
                // compare equal.
                var seenItem = NormalizeId(seenField.Item?.Id);
                var seenFieldId = NormalizeId(seenField.FieldId);
                foreach (var match in matches)
                {
                    if (NormalizeId(match.item.Id.ToString()) != seenItem)
                    {
                        continue;
                    }

                    // When the seen field carries an id, the id decides; the field name, compared
                    // case-insensitively, is always also accepted as a match.
                    if ((!string.IsNullOrEmpty(seenFieldId) && NormalizeId(match.typeField.FieldId.ToString()) == seenFieldId)
                        || string.Equals(match.typeField.Name, seenField.FieldName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The first match in page-component order that satisfies both the item and
                        // field test wins.
                        return new FieldResolution { Item = match.item, Field = await CommentedFieldAsync(match.item, match.typeField) };
                    }
                }
            }

            // Exactly one candidate and no match from the agent's context: that candidate is taken
            // without asking.
            if (matches.Count == 1)
            {
                return new FieldResolution { Item = matches[0].item, Field = await CommentedFieldAsync(matches[0].item, matches[0].typeField) };
            }

            // Lists every candidate, e.g. "Hero ({guid}); Teaser ({guid})", so the agent can
            // choose one by passing its itemId.
            var names = string.Join("; ", matches.Select(match => $"{match.component} ({match.item.Id})"));
            return new FieldResolution
            {
                Error = notFound + ". Several components on the page have that field: " + names + ". " +
                    "Pass the itemId (with itemStore, itemLanguage and itemVersion) of the one to comment on."
            };
        }

        // The components that appear on the page: every component placed in each placeholder of the page and,
        // recursively, every component nested in one of those. Providers that can enumerate their components in
        // one call say so; otherwise every placeholder is walked.
        private IEnumerable<Ixrovik.ComponentProviders.ComponentData> EnumeratePageComponents(AgentItemRow pageItem)
        {
            IComponentsProvider provider;
            try
            {
                // A throwing factory is logged and treated like having no provider: the page then
                // has no components.
                provider = _componentsProviderFactory?.GetProviderForPage(ContractComponentReferences.ToComponentReference(pageItem));
            }
            catch (Exception ex)
            {
                TraceLog.Warn<AddCommentFunction>($"[ADD COMMENT] Could not resolve a components provider for {pageItem?.Id}: {ex.Message}");
                return Enumerable.Empty<Ixrovik.ComponentProviders.ComponentData>();
            }

            if (provider == null)
            {
                return Enumerable.Empty<Ixrovik.ComponentProviders.ComponentData>();
            }

            try
            {
                // Providers that implement IPageComponentCollectionProvider return the whole page
                // in one call; null entries are dropped, and no de-duplication happens on this
                // path.
                var collection = (provider as IPageComponentCollectionProvider)?.GetPageComponents();
                if (collection != null)
                {
                    return collection.Where(component => component != null).ToList();
                }

                var result = new List<Ixrovik.ComponentProviders.ComponentData>();
                // Component ids are de-duplicated case-insensitively across all placeholders,
                // which also stops the recursion from looping if a placeholder leads back to a
                // component already collected.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null list of root placeholders is treated as an empty page.
                foreach (var placeholderKey in provider.GetRootPlaceholders() ?? new List<string>())
                {
                    CollectComponents(provider, placeholderKey, result, seen);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure during the walk discards what was collected so far and returns no
                // components.
                TraceLog.Warn<AddCommentFunction>($"[ADD COMMENT] Could not enumerate the components of {pageItem?.Id}: {ex.Message}");
                return Enumerable.Empty<Ixrovik.ComponentProviders.ComponentData>();
            }
        }

        /// <summary>
        /// Depth-first walk: each component is added before the components in its own nested
        /// placeholders, so the result follows page order.
        /// </summary>
        private static void CollectComponents(IComponentsProvider provider, string placeholderKey, List<Ixrovik.ComponentProviders.ComponentData> result, HashSet<string> seen)
        {
            foreach (var component in provider.GetComponents(placeholderKey) ?? new List<Ixrovik.ComponentProviders.ComponentData>())
            {
                // Null components, components without an id and components already collected are
                // skipped, and so are their nested placeholders.
                if (component == null || string.IsNullOrEmpty(component.Id) || !seen.Add(component.Id))
                {
                    continue;
                }

                result.Add(component);
                foreach (var nestedPlaceholder in provider.GetPlaceholders(component.Id) ?? new List<string>())
                {
                    CollectComponents(provider, nestedPlaceholder, result, seen);
                }
            }
        }

        public override string FunctionName => "add-comment";
        public override string Description => "Add a comment to the page, component or field, or reply to an existing comment thread (parentCommentId)";
        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Builds the JSON schema the model sees. Only the tag list depends on the call context.
        /// </summary>
        public override async Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            List<string>? tagEnum = null;
            // Prefer the session's item; else use the first item in the agent's context
            var contextItem = ResolveContextItem(context?.Session?.Item);
            if (contextItem == null)
            {
                // Falls back to the first item of the agent's context when the session has no
                // resolvable item.
                var ctxItems = context?.Agent?.Context?.Items;
                var firstItem = ctxItems != null && ctxItems.Any() ? ctxItems.First() : null;
                if (firstItem != null)
                    contextItem = ResolveContextItem(firstItem);
            }
            if (contextItem != null)
            {
                var labels = new List<string>();
                foreach (var tag in CommentsService.CommentTags())
                {
                    var label = tag.EffectiveLabel;
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        labels.Add(label.Trim());
                    }
                }
                // Leaves only trimmed, non-blank labels, which become the enum of allowed tag
                // values.
                tagEnum = labels.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
            }
            var properties = new Dictionary<string, GptFunctionParameter>
            {
                { "comment", new GptFunctionParameter { type = "string", description = "The comment. To show a screenshot you captured, put its commentImageMarkdown (![screenshot](/ixrovik/comments/image?id=...)) on its own line" } },
                { "parentCommentId", new GptFunctionParameter { type = "string", description = "Optional id of an existing comment to reply to. The reply is appended to that comment's thread and inherits its page, item, field and text selection, so the other targeting parameters can be omitted" } },
                { "itemId", new GptFunctionParameter { type = "string", description = "Optional content item GUID/path. Supply itemStore, itemLanguage and itemVersion for a datasource; omitted target means the main page." } },
                { "componentId", new GptFunctionParameter { type = "string", description = "Opaque component GUID within the exact main page; not a content item ID. Mutually exclusive with itemId." } },
                { "fieldId", new GptFunctionParameter { type = "string", description = "Optional id of a field you want to comment on (deprecated, use field instead)" } },
                { "field", new GptFunctionParameter { type = "string", description = "Optional name or ID of a field you want to comment on" } },
                { "rangeStart", new GptFunctionParameter { type = "integer", description = "Optional selection start offset within the field's text" } },
                { "rangeEnd", new GptFunctionParameter { type = "integer", description = "Optional selection end offset within the field's text" } },
                { "itemLanguage", new GptFunctionParameter { type = "string", description = "Required unless parentCommentId is given. Language of the item being commented on." } },
                { "mainItemId", new GptFunctionParameter { type = "string", description = "Required unless parentCommentId is given. Main page item ID (GUID) or path." } },
                { "mainItemLanguage", new GptFunctionParameter { type = "string", description = "Required unless parentCommentId is given. Main page language. Must be explicit." } },
                { "mainItemVersion", new GptFunctionParameter { type = "integer", description = "Required unless parentCommentId is given. Exact main page version; 0 means a versionless store's Current0, never latest." } },
            };

            // These three are added after the initializer; ExecuteAsync enforces the same explicit
            // store and version rules they describe.
            properties["mainItemStore"] = new GptFunctionParameter { type = "string", description = "Required unless replying. Explicit stable store ID of the main page." };
            properties["itemStore"] = new GptFunctionParameter { type = "string", description = "Explicit stable store ID for an itemId content target." };
            properties["itemVersion"] = new GptFunctionParameter { type = "integer", description = "Exact content target version; 0 is Current0, never latest." };
            // Add tags only when available (from the context item); null or empty => omit
            if (tagEnum != null && tagEnum.Any())
            {
                properties.Add("tags", new GptFunctionParameter
                {
                    type = "array",
                    description = "Optional tags to associate with the comment",
                    items = new ArrayItems { type = "string", Enum = tagEnum }
                });
            }

            // Only "comment" is required by the schema; the page and target requirements are
            // checked in ExecuteAsync, because a reply may omit them.
            return new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string> { "comment" }
            };
        }

        /// <summary>
        /// Arguments as sent by the model. In reply mode ExecuteAsync overwrites every targeting
        /// property with the parent comment's values before any of them is used.
        /// </summary>
        public class AddCommentArgs
        {
            [JsonProperty("comment")]
            public string Comment { get; set; }

            [JsonProperty("parentCommentId")]
            public string? ParentCommentId { get; set; }

            [JsonProperty("itemId")]
            public string? ItemId { get; set; }

            [JsonProperty("componentId")]
            public string? ComponentId { get; set; }

            [JsonProperty("fieldId")]
            public string? FieldId { get; set; }

            [JsonProperty("field")]
            public string? Field { get; set; }

            [JsonProperty("tags")]
            public List<string>? Tags { get; set; }

            [JsonProperty("rangeStart")]
            public int? RangeStart { get; set; }

            [JsonProperty("rangeEnd")]
            public int? RangeEnd { get; set; }

            [JsonProperty("itemLanguage")]
            public string? ItemLanguage { get; set; }

            [JsonProperty("mainItemId")]
            public string? MainItemId { get; set; }

            [JsonProperty("mainItemLanguage")]
            public string? MainItemLanguage { get; set; }

            [JsonProperty("mainItemVersion")]
            public int? MainItemVersion { get; set; }

            public string? MainItemStore { get; set; }

            public string? ItemStore { get; set; }

            public int? ItemVersion { get; set; }
        }

        /// <summary>
        /// Nothing is written until the call is complete. Every validation failure comes back as a
        /// ToolCallResult error rather than an exception, apart from exceptions thrown by the plain
        /// save path or image linking.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User? user = null)
        {
            // Streaming or partial calls return null, so the function only runs once the full
            // argument text has arrived.
            if (!isComplete || string.IsNullOrWhiteSpace(args))
                return null;

            AddCommentArgs? parsedArgs;
            try
            {
                parsedArgs = ParseFunctionArgs<AddCommentArgs>(args);
                // Arguments that parse to null return null, as a partial call does; a parser
                // exception becomes an error result instead.
                if (parsedArgs == null)
                {
                    TraceLog.Info<AddCommentFunction>("[ADD COMMENT EXECUTE] Returning null - could not parse args");
                    return null;
                }
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            if (string.IsNullOrWhiteSpace(parsedArgs.Comment))
                return new ToolCallResult { Error = "comment is required" };

            Comment? parentComment = null;
            if (!string.IsNullOrWhiteSpace(parsedArgs.ParentCommentId))
            {
                // Surrounding whitespace and braces are stripped, so "{guid}" and "guid" are both
                // accepted.
                if (!Guid.TryParse(parsedArgs.ParentCommentId.Trim().Trim('{', '}'), out var parentCommentGuid))
                {
                    return new ToolCallResult { Error = "parentCommentId is not a valid comment id: " + parsedArgs.ParentCommentId };
                }

                parentComment = await _commentsService.GetCommentByIdAsync(parentCommentGuid);
                if (parentComment == null)
                {
                    return new ToolCallResult { Error = "Parent comment not found: " + parsedArgs.ParentCommentId };
                }

                // Read-only parents reject replies before any targeting is copied.
                if (parentComment.IsReadOnly)
                {
                    return new ToolCallResult { Error = "Unresolved legacy comments are read-only." };
                }

                // The reply attaches to the parent: it inherits the parent's page, item, field and text selection,
                // so those parameters need not be supplied again.
                parsedArgs.MainItemStore = parentComment.MainItemStore;
                // The parent's targeting replaces whatever the caller sent. Field is cleared so
                // only the parent's FieldId is looked up, and a TargetKind other than "content" or
                // "component" leaves both ItemId and ComponentId null, which targets the main
                // page.
                parsedArgs.ItemStore = parentComment.TargetStore;
                parsedArgs.ItemVersion = parentComment.TargetVersion;
                parsedArgs.MainItemId = parentComment.MainItemId.ToString();
                parsedArgs.ItemLanguage = parentComment.TargetLanguage;
                parsedArgs.MainItemLanguage = parentComment.Language;
                parsedArgs.MainItemVersion = parentComment.Version;
                parsedArgs.ItemId = parentComment.TargetKind == "content" ? parentComment.ItemId?.ToString() : null;
                parsedArgs.ComponentId = parentComment.TargetKind == "component" ? parentComment.ItemId?.ToString() : null;
                parsedArgs.FieldId = parentComment.FieldId?.ToString();
                parsedArgs.Field = null;
                parsedArgs.RangeStart = parentComment.RangeStart;
                parsedArgs.RangeEnd = parentComment.RangeEnd;
            }

            // The main page must name a valid store and language, a non-blank id or path, and a
            // version of 0 or more; e.g. mainItemVersion -1 or null is refused.
            if (!CommentIdentity.IsStore(parsedArgs.MainItemStore) || !CommentIdentity.IsLanguage(parsedArgs.MainItemLanguage)
                || parsedArgs.MainItemVersion is null || parsedArgs.MainItemVersion < 0 || string.IsNullOrWhiteSpace(parsedArgs.MainItemId))
            {
                return new ToolCallResult { Error = "An explicit mainItemStore/mainItemId/mainItemLanguage/mainItemVersion is required." };
            }

            var mainItemLanguage = parsedArgs.MainItemLanguage!;
            var mainItemVersion = parsedArgs.MainItemVersion!.Value;
            var mainItem = ContractAgentReads.ExactItemByIdOrPath(parsedArgs.MainItemStore!, parsedArgs.MainItemId, mainItemLanguage, mainItemVersion, out var mainRefusal);
            // The row must match the requested store, locale and version exactly. A null row or a
            // read that lands on another version is reported as not found, with the read's refusal
            // reason.
            if (mainItem?.StoreId != parsedArgs.MainItemStore || mainItem.Locale != mainItemLanguage || mainItem.Version != mainItemVersion)
            {
                return new ToolCallResult { Error = ContractAgentReads.NotFound("The exact main page could not be resolved.", mainRefusal) };
            }
            // Explicit access to the main page is required even when the comment targets one of
            // its items.
            if (!HasExplicitItemAccess(mainItem, context, user)) return new ToolCallResult { Error = "Access denied." };

            var mainItemId = mainItem.Id;
            var componentTarget = !string.IsNullOrWhiteSpace(parsedArgs.ComponentId);
            // A component target and a content item target can't be combined.
            if (componentTarget && !string.IsNullOrWhiteSpace(parsedArgs.ItemId))
                return new ToolCallResult { Error = "Choose either a content item or component target." };
            // Without itemId or componentId, the comment targets the main page itself.
            var commentTargetItem = mainItem;
            var commentItemId = mainItemId;

            if (componentTarget)
            {
                // A component id must be a non-empty GUID, and a component comment can't name a
                // field. The target item stays the main page, so the access check below applies to
                // the page.
                if (!Guid.TryParse(parsedArgs.ComponentId, out commentItemId) || commentItemId == Guid.Empty
                    || !string.IsNullOrWhiteSpace(parsedArgs.Field) || !string.IsNullOrWhiteSpace(parsedArgs.FieldId))
                {
                    return new ToolCallResult { Error = "A component target requires an opaque component GUID and cannot identify a content field." };
                }
            }
            else if (!string.IsNullOrWhiteSpace(parsedArgs.ItemId))
            {
                // A content item target needs its own explicit store, language and version; they
                // are not taken from the main page.
                if (!CommentIdentity.IsStore(parsedArgs.ItemStore) || !CommentIdentity.IsLanguage(parsedArgs.ItemLanguage)
                    || parsedArgs.ItemVersion is null || parsedArgs.ItemVersion < 0)
                {
                    return new ToolCallResult { Error = "Content targets require explicit itemStore/itemLanguage/itemVersion." };
                }
                commentTargetItem = ContractAgentReads.ExactItemByIdOrPath(parsedArgs.ItemStore!, parsedArgs.ItemId!, parsedArgs.ItemLanguage!, parsedArgs.ItemVersion!.Value, out var targetRefusal);
                // Same exactness rule as for the main page: a read that yields another store,
                // locale or version counts as not found.
                if (commentTargetItem?.StoreId != parsedArgs.ItemStore || commentTargetItem.Locale != parsedArgs.ItemLanguage || commentTargetItem.Version != parsedArgs.ItemVersion)
                {
                    return new ToolCallResult { Error = ContractAgentReads.NotFound("The exact content target could not be resolved.", targetRefusal) };
                }
                commentItemId = commentTargetItem.Id;
            }

            // Access is checked again on the actual target, which may be a data source item
            // different from the page.
            if (!HasExplicitItemAccess(commentTargetItem, context, user)) return new ToolCallResult { Error = "Access denied." };

            CommentedField? targetField = null;
            if (!componentTarget)
            {
                Ixrovik.Content.Contracts.ContentTypeFieldView? typeField = null;
                // A FieldId that parses as a GUID is tried first, formatted "D"; if that finds
                // nothing, Field is tried as a name or id.
                if (!string.IsNullOrWhiteSpace(parsedArgs.FieldId) && Guid.TryParse(parsedArgs.FieldId, out var explicitFieldId))
                    typeField = FieldOfType(commentTargetItem, explicitFieldId.ToString("D"));
                if (typeField == null && !string.IsNullOrWhiteSpace(parsedArgs.Field))
                    typeField = FieldOfType(commentTargetItem, parsedArgs.Field);

                if (typeField != null)
                    targetField = await CommentedFieldAsync(commentTargetItem, typeField);
            }

            // Field takes precedence over the deprecated FieldId when both are given.
            var requestedField = !string.IsNullOrWhiteSpace(parsedArgs.Field) ? parsedArgs.Field!.Trim() : parsedArgs.FieldId?.Trim();
            // The component fallback runs only for a new content comment whose field wasn't found
            // on the target. It always searches the components of the main page, even when an
            // explicit itemId was given.
            if (targetField == null && !string.IsNullOrWhiteSpace(requestedField) && !componentTarget && parentComment == null)
            {
                var resolved = await ResolveFieldOnPageComponentsAsync(mainItem, commentTargetItem, requestedField!, context, user!);
                if (resolved.Error != null)
                {
                    return new ToolCallResult { Error = resolved.Error };
                }

                // The comment moves to the data source item that owns the field, so its id, store
                // and version are recorded instead of the requested target's.
                commentTargetItem = resolved.Item!;
                commentItemId = commentTargetItem.Id;
                targetField = resolved.Field;
            }

            // Naming a field that resolves nowhere fails here, which includes a reply whose
            // parent's FieldId no longer exists on the target.
            if ((!string.IsNullOrWhiteSpace(parsedArgs.Field) || !string.IsNullOrWhiteSpace(parsedArgs.FieldId)) && targetField == null)
            {
                return new ToolCallResult { Error = "The target field was not found." };
            }

            // The user is only required from here on, because the comment needs an author and a
            // writer.
            if (user == null)
            {
                return new ToolCallResult { Error = "An execution user is required." };
            }

            // Falls back to the local part of the account name when the user has no full name.
            var authorDisplayName = user.FullName ?? AccountNames.LocalName(user.Name);

            // The display name combines the agent profile and the executing user, e.g.
            // "Reviewer(executed by Full Name)". RangeStart and RangeEnd are stored as given,
            // without checking them against the field value.
            var commentObj = new Comment
            {
                MainItemId = mainItemId,
                MainItemStore = mainItem.StoreId,
                TargetKind = componentTarget ? "component" : "content",
                TargetStore = commentTargetItem.StoreId,
                TargetLanguage = commentTargetItem.Locale,
                TargetVersion = commentTargetItem.Version,
                Language = mainItemLanguage,
                Version = mainItemVersion,
                ItemId = commentItemId,
                FieldId = targetField?.FieldId,
                RangeStart = parsedArgs.RangeStart,
                RangeEnd = parsedArgs.RangeEnd,
                Author = user.Name,
                AuthorDisplayName = context.Agent.ProfileName + "(executed by " + authorDisplayName + ")",
                Created = DateTime.Now,
                FieldValue = targetField?.CanonicalValue,
                FieldName = targetField?.Name,
                ItemName = commentTargetItem.Name,
                Text = parsedArgs.Comment,
            };

            if (parentComment != null)
            {
                commentObj.ParentCommentId = parentComment.Id;
                // The reply stays in its parent's thread and stays answerable to any suggestion it belongs to.
                commentObj.SuggestedEditId = parentComment.SuggestedEditId;
                // The reply keeps the parent's field and item names when the parent has them, so
                // the thread reads consistently.
                commentObj.FieldName = parentComment.FieldName ?? commentObj.FieldName;
                commentObj.ItemName = parentComment.ItemName ?? commentObj.ItemName;
            }

            // Resolve tag names to setting item IDs and record a reference for each
            if (parsedArgs.Tags != null && parsedArgs.Tags.Any())
            {
                // Tag names are matched case-insensitively after trimming; each name is the tag's
                // Label, or its Key when the Label is blank.
                var tagNameToId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                foreach (var tag in CommentsService.CommentTags())
                {
                    var displayName = string.IsNullOrWhiteSpace(tag.Label) ? tag.Key : tag.Label;
                    if (!string.IsNullOrWhiteSpace(displayName))
                        tagNameToId[displayName.Trim().ToLowerInvariant()] = tag.Id.Value;
                }
                var relatedItems = new List<CommentRelatedItem>();
                // Tag names with no matching setting are dropped silently instead of failing the
                // call.
                foreach (var tagName in parsedArgs.Tags.Where(t => !string.IsNullOrWhiteSpace(t)))
                {
                    var nameKey = tagName.Trim().ToLowerInvariant();
                    if (tagNameToId.TryGetValue(nameKey, out var settingItemId))
                        relatedItems.Add(new CommentRelatedItem { ItemId = settingItemId, ReferenceKind = "setting-tag", Created = DateTime.UtcNow, CreatedBy = user?.Name });
                }
                // RelatedItems is only set when at least one tag matched, so an all-unknown tag
                // list leaves it untouched.
                if (relatedItems.Any())
                    commentObj.RelatedItems = relatedItems;
            }

            var uncertainWrite = false;
            // Comments that belong to the comment store, and replies to a native parent, go
            // through the agent write path; every other comment goes through
            // CreateOrUpdateCommentAsync.
            if (CommentsService.OnCommentStore(commentObj) || (parentComment != null && CommentIdentity.IsNative(parentComment)))
            {
                // Saved through the agent write path, which records the writer.
                try
                {
                    // A denial is reported with its summary and code, e.g. "Summary text [code]".
                    var outcome = await _commentsService.SaveForAgentAsync(mainItem.StoreId, mainItemId, mainItemLanguage, mainItemVersion, commentObj, parentComment, AgentWriter(user, commentObj.AuthorDisplayName));
                    if (outcome.Denial != null)
                    {
                        return new ToolCallResult { Error = $"{outcome.Denial.Summary} [{outcome.Denial.Code}]" };
                    }
                    if (!outcome.Saved)
                    {
                        return new ToolCallResult { Error = "The comment could not be saved." };
                    }

                    // The stored comment returned by the service replaces the local object when
                    // present, so the id and context fields used below are the saved ones.
                    commentObj = outcome.Comment ?? commentObj;
                    uncertainWrite = outcome.Uncertain;
                }
                catch (ArgumentException ex)
                {
                    return new ToolCallResult { Error = ex.Message };
                }
                catch (UnauthorizedAccessException ex)
                {
                    return new ToolCallResult { Error = ex.Message };
                }
            }
            else
            {
                await _commentsService.CreateOrUpdateCommentAsync(
                    mainItem.StoreId,
                    mainItemId,
                    mainItemLanguage,
                    mainItemVersion,
                    commentObj,
                    user.Name,
                    false
                );
            }

            // If the comment contains inline images, link them to the comment and its page.
            if (_commentImagesStore != null)
            {
                // Image ids are taken from the saved comment's text, e.g. a line
                // "![screenshot](/ixrovik/comments/image?id=...)".
                var stubImageIds = CommentImagesStore.ExtractImageIds(commentObj.Text);
                if (stubImageIds.Count > 0)
                {
                    // Native comments with a context main item link their images to that context;
                    // others link to the main page id, store, language and version stored on the
                    // comment.
                    if (CommentIdentity.IsNative(commentObj) && commentObj.ContextMainId.HasValue)
                    {
                        await _commentImagesStore.LinkToCommentAsync(stubImageIds, "review", commentObj.Id,
                            TaskFunctionUserContextHelper.ResolveUsername(user, context),
                            commentObj.ContextMainId, commentObj.ContextMainStore, commentObj.ContextMainLanguage, commentObj.ContextMainVersion);
                    }
                    else
                    {
                        await _commentImagesStore.LinkToCommentAsync(stubImageIds, "review", commentObj.Id,
                            TaskFunctionUserContextHelper.ResolveUsername(user, context), commentObj.MainItemId, commentObj.MainItemStore, commentObj.Language, commentObj.Version);
                    }
                }
            }

            // The comment exists but is unconfirmed; its id is still returned so it can be matched
            // later.
            if (uncertainWrite)
            {
                return new ToolCallResult { Message = "The comment was posted, but the content store's answer was lost; it is kept unconfirmed until it is matched up: " + commentObj.Id };
            }

            // A new comment reports its id; a reply also names the thread it was added to.
            return new ToolCallResult { Message = parentComment == null ? "Comment created: " + commentObj.Id : $"Reply added to comment thread {parentComment.Id}: {commentObj.Id}" };
        }

        // The writer of an agent's comment: the ambient subject when it is the executing user, else the user's account.
        private static CommentWriter AgentWriter(Ixrovik.Operations.User user, string displayName)
        {
            var ambient = ContentSubjects.DescribeAmbient();
            // User names are compared case-insensitively.
            var ambientIsUser = ambient != null && string.Equals(ambient.UserName, user.Name, StringComparison.OrdinalIgnoreCase);
            Ixrovik.Content.ActingSubject? acting = ambientIsUser ? ambient!.Acting() : null;
            if (acting == null)
            {
                try
                {
                    // Any failure to describe the account leaves the writer without an acting
                    // subject instead of failing the save.
                    acting = ContentSubjects.DescribeAccount(user.Name)?.Acting();
                }
                catch (Exception)
                {
                    acting = null;
                }
            }

            return new CommentWriter(user.Name, displayName, acting, false, ambientIsUser && ambient!.IsAdministrator);
        }

        // The exact item a descriptor names, or null when the descriptor is incomplete.
        private static AgentItemRow? ResolveContextItem(Ixrovik.Operations.ItemDescriptor? descriptor)
        {
            // Only a fully specified descriptor resolves: valid store and language, a non-negative
            // version and a GUID id, so paths are not accepted here.
            if (descriptor == null || !CommentIdentity.IsStore(descriptor.Database) || !CommentIdentity.IsLanguage(descriptor.Language)
                || descriptor.Version < 0 || !Guid.TryParse(descriptor.Id, out var itemId))
            {
                return null;
            }
            return ContractAgentReads.ExactItem(descriptor.Database, itemId, descriptor.Language, descriptor.Version);
        }

        // `fieldIdentifier` is a field name or a field id.
        internal static Ixrovik.Content.Contracts.ContentTypeFieldView? FieldOfType(AgentItemRow? target, string fieldIdentifier)
        {
            if (target == null || string.IsNullOrWhiteSpace(fieldIdentifier))
            {
                return null;
            }
            var backend = ContractAgentReads.ReadBackend(target.StoreId);
            var identifier = fieldIdentifier.Trim();
            // Braces are stripped only for the GUID test. An identifier that parses as a GUID is
            // looked up by id; anything else is looked up by name.
            var field = Guid.TryParse(identifier.Trim('{', '}'), out var id)
                ? ContractGuardReads.ContentFieldOfType(backend, target.Stub.Reference, id, null)
                : ContractGuardReads.ContentFieldOfType(backend, target.Stub.Reference, Guid.Empty, identifier);
            // A result whose FieldId is empty counts as no field, so callers can rely on a real
            // field id.
            return field != null && field.FieldId != Guid.Empty ? field : null;
        }

        internal static async Task<CommentedField> CommentedFieldAsync(AgentItemRow target, Ixrovik.Content.Contracts.ContentTypeFieldView typeField)
        {
            // Reads the field's current value on the item's own backend. A missing value gives a
            // null CanonicalValue, which the comment then stores as its FieldValue.
            var value = await ContractGuardReads.FieldOnViewAsync(ContractAgentReads.ReadBackend(target.StoreId), target.Stub.Reference, typeField.FieldId, typeField.Name);
            return new CommentedField(typeField.FieldId, typeField.Name, value?.CanonicalValue);
        }

        /// <summary>
        /// Holds either an item and its field, or an error message meant for the agent.
        /// </summary>
        private struct FieldResolution
        {
            public AgentItemRow? Item;
            public CommentedField? Field;
            public string? Error;
        }

        /// <summary>
        /// Immutable snapshot of the commented field: its id and name, plus the value it had when
        /// the comment was made.
        /// </summary>
        internal sealed class CommentedField
        {
            public CommentedField(Guid fieldId, string name, string? canonicalValue)
            {
                FieldId = fieldId;
                Name = name;
                CanonicalValue = canonicalValue;
            }

            public Guid FieldId { get; }
            public string Name { get; }
            public string? CanonicalValue { get; }
        }
    }

}
