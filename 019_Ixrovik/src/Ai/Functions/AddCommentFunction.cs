/*
 * Exposes an agent tool that attaches a comment to a page, a component item or a single field,
 * filing it under a main page item at a specific language and version. GetParametersAsync builds
 * the argument schema and, when a context item can be found from the session or the agent's
 * context, offers that item's configured comment tags as an enum. ExecuteAsync validates the
 * arguments and resolves the main and target items in the master database. It then settles the
 * main version from the arguments, the agent context, the session or the loaded item, maps tag
 * labels back to tag items and hands the finished Comment to CommentsService.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Ai.Knowledge;
using Ixrovik.Data.Models;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;

namespace Ixrovik.Ai.Functions
{
    public class AddCommentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Persists comments; it receives the main item at its resolved language and version
        /// together with the Comment.
        /// </summary>
        private readonly CommentsService _commentsService;
        /// <summary>
        /// Supplies the comment tag items configured for a given item, used both for the schema
        /// enum and for mapping labels back to items.
        /// </summary>
        private readonly IxrovikSettings _ixrovikSettings;
        
        public AddCommentFunction(CommentsService commentsService, IxrovikSettings ixrovikSettings, ITraceLog traceLog) : base(traceLog)
        {
            _commentsService = commentsService;
            _ixrovikSettings = ixrovikSettings;
        }

        public override string FunctionName => "add-comment";

        public override string Description => "Add a comment to the page, component or field";

        public override string DefaultFolderName => "Collaboration";

        public override async Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Stays null when no context item resolves, and the schema then has no tags property
            // at all.
            List<string>? availableTagLabels = null;
            Item? contextItem = null;

            // Get context item from session or agent context
            if (context?.Session?.Item != null)
            {
                var database = Factory.GetDatabase("master");
                var lang = Language.Parse(context.Session.Item.Language ?? "en");
                // A version of 0 or less means latest, and a missing language defaults to "en"; an
                // Id that is not a valid ID skips this source.
                var version = context.Session.Item.Version > 0 
                    ? Sitecore.Data.Version.Parse(context.Session.Item.Version) 
                    : Sitecore.Data.Version.Latest;
                if (ID.TryParse(context.Session.Item.Id, out var itemId))
                {
                    contextItem = database.GetItem(itemId, lang, version);
                }
            }
            
            // Try to get from agent context if session item not available
            if (contextItem == null && context?.Agent?.Context?.Items?.Any() == true)
            {
                var firstItem = context.Agent.Context.Items.First();
                var database = Factory.GetDatabase("master");
                var lang = Language.Parse(firstItem.Language ?? "en");
                var version = firstItem.Version > 0 
                    ? Sitecore.Data.Version.Parse(firstItem.Version) 
                    : Sitecore.Data.Version.Latest;
                if (ID.TryParse(firstItem.Id, out var itemId))
                {
                    contextItem = database.GetItem(itemId, lang, version);
                }
            }

            if (contextItem != null)
            {
                // Get tags from settings
                var tagItems = _ixrovikSettings.GetCommentsTags(contextItem);
                availableTagLabels = new List<string>();
                
                // Each tag is labelled by its Label field, falling back to the item name; blank
                // labels are skipped and the rest trimmed, which matches how ExecuteAsync builds
                // its lookup keys.
                foreach (var tagItem in tagItems)
                {
                    var label = tagItem["Label"];
                    if (string.IsNullOrEmpty(label))
                        label = tagItem.Name;
                    
                    if (!string.IsNullOrWhiteSpace(label))
                        availableTagLabels.Add(label.Trim());
                }
            }

            var properties = new Dictionary<string, GptFunctionParameter>
            {
                { "comment", new GptFunctionParameter { type = "string", description = "The comment" } },
                { "itemId", new GptFunctionParameter { type = "string", description = "Optional ID (GUID) or path of the item (component or page) you want to comment on. Prefer itemId; componentId is accepted as an alias" } },
                { "componentId", new GptFunctionParameter { type = "string", description = "Alias for itemId. Prefer itemId" } },
                { "fieldId", new GptFunctionParameter { type = "string", description = "Optional id of a field you want to comment on (deprecated, use field instead)" } },
                { "field", new GptFunctionParameter { type = "string", description = "Optional name or ID of a field you want to comment on" } },
                { "rangeStart", new GptFunctionParameter { type = "integer", description = "Optional selection start offset within the field's text" } },
                { "rangeEnd", new GptFunctionParameter { type = "integer", description = "Optional selection end offset within the field's text" } },
                { "itemLanguage", new GptFunctionParameter { type = "string", description = "Required. Language of the item being commented on." } },
                { "mainItemId", new GptFunctionParameter { type = "string", description = "Required. Main page item ID (GUID) or path." } },
                { "mainItemLanguage", new GptFunctionParameter { type = "string", description = "Required. Main page language. If not provided, defaults to itemLanguage." } },
                { "mainItemVersion", new GptFunctionParameter { type = "integer", description = "Required. Main page version. If 0 or not provided, the version will be retrieved from context or latest version will be used." } }
            };

            // The tags property is added only when at least one label exists, so the model is
            // offered no tags for an item without any configured.
            if (availableTagLabels != null && availableTagLabels.Any())
            {
                properties.Add("tags", new GptFunctionParameter 
                { 
                    type = "array", 
                    description = "Optional tags to associate with the comment",
                    items = new ArrayItems
                    {
                        type = "string",
                        Enum = availableTagLabels // Just the list of allowed tag values
                    }
                });
            }

            // Of these, ExecuteAsync itself rejects only a blank itemLanguage or mainItemId; a
            // blank mainItemLanguage or a mainItemVersion of 0 is filled in there.
            return new GptFunctionParameters()
            {
                type = "object",
                properties = properties,
                required = new List<string> { "comment", "itemLanguage", "mainItemId", "mainItemLanguage", "mainItemVersion" }
            };
        }

        public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Partial, empty or unparseable arguments return null rather than an error; only an
            // exception thrown while parsing is reported back as an error.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return null;

            AddCommentArgs addCommentArgs;
            try
            {
                addCommentArgs = ParseFunctionArgs<AddCommentArgs>(args);
                if (addCommentArgs == null)
                {
                    TraceLog.Info<AddCommentFunction>("[ADD COMMENT EXECUTE] Returning null - could not parse args");
                    return null;
                }
                
            }
            catch (Exception ex)
            {
                return new ToolCallResult { Error = ex.Message };
            }

            // Validate required parameters
            if (string.IsNullOrWhiteSpace(addCommentArgs.ItemLanguage))
                return new ToolCallResult { Error = "itemLanguage is required" };

            if (string.IsNullOrWhiteSpace(addCommentArgs.MainItemId))
                return new ToolCallResult { Error = "mainItemId is required" };

            // Resolve target item (for the comment itself)
            var targetIdString = !string.IsNullOrWhiteSpace(addCommentArgs.ItemId)
                ? addCommentArgs.ItemId
                : addCommentArgs.ComponentId;

            // Resolve main item (required - always uses mainItemId since validated above)
            var database = Factory.GetDatabase("master");
            // Both the main and target items are loaded in itemLanguage; mainItemLanguage affects
            // only the stored comment, the version lookup, the tag lookup and the final reload
            // below.
            var lang = Language.Parse(addCommentArgs.ItemLanguage);

            var mainItem = GetItemByIdOrPath(database, addCommentArgs.MainItemId, lang);
            if (mainItem == null)
                return new ToolCallResult { Error = $"Main item not found: {addCommentArgs.MainItemId}" };

            var mainItemId = mainItem.ID.Guid;

            // Determine main item language
            var mainItemLanguage = !string.IsNullOrWhiteSpace(addCommentArgs.MainItemLanguage)
                ? addCommentArgs.MainItemLanguage
                : addCommentArgs.ItemLanguage;

            // Get main item version - always retrieve it from context or item, never use provided value if 0
            var mainItemVersion = addCommentArgs.MainItemVersion;
            // A positive mainItemVersion from the arguments is used as given; otherwise the
            // sources are tried in order: a matching agent context item, the session item, then
            // the loaded item's version. Example: mainItemVersion 0 and a context descriptor for
            // this ID and language with Version 3 gives 3.
            if (mainItemVersion <= 0)
            {
                // Try to get from context - check if main item is in the agent context
                if (context?.Agent?.Context?.Items != null)
                {
                    // Ids are compared as plain strings against Guid.ToString(), which is
                    // lowercase and hyphenated without braces, and languages by exact string
                    // equality, so descriptors written in another format do not match.
                    var mainItemDescriptor = context.Agent.Context.Items.FirstOrDefault(i => 
                        i.Id == mainItemId.ToString() && 
                        i.Language == mainItemLanguage);
                    
                    if (mainItemDescriptor != null)
                    {
                        if (mainItemDescriptor.Version > 0)
                        {
                             mainItemVersion = mainItemDescriptor.Version;
                        }
                    }
                }
                
                // Try to get from session item if it matches
                if (mainItemVersion <= 0 && context?.Session?.Item != null)
                {
                    if (context.Session.Item.Id == mainItemId.ToString() &&
                        context.Session.Item.Language == mainItemLanguage &&
                        context.Session.Item.Version > 0)
                    {
                        mainItemVersion = context.Session.Item.Version;
                    }
                }
                
                // If still not found, use the latest version from the item
                if (mainItemVersion <= 0)
                {
                    // Last resort: the version number of mainItem as loaded above in itemLanguage.
                    mainItemVersion = mainItem.Version.Number;
                }
            }

            // If no target item specified, use main item
            Item? targetItem;
            if (string.IsNullOrWhiteSpace(targetIdString))
            {
                targetItem = mainItem;
            }
            else
            {
                targetItem = GetItemByIdOrPath(database, targetIdString, lang);
                if (targetItem == null)
                    return new ToolCallResult { Error = $"Item not found: {targetIdString}" };
            }

            var itemId = targetItem.ID.Guid;

            // fieldId is tried first as a parsed ID on the target item, and field, by name or ID,
            // only if that found nothing; with neither, the comment applies to the whole item.
            Field? field = null;
            if (!string.IsNullOrWhiteSpace(addCommentArgs.FieldId) && ID.TryParse(addCommentArgs.FieldId, out var fieldId))
            {
                field = targetItem.Fields[fieldId];
            }
            
            // Try field name if field ID didn't work
            if (field == null && !string.IsNullOrWhiteSpace(addCommentArgs.Field))
            {
                field = GetFieldByNameOrId(targetItem, addCommentArgs.Field);
            }

            // Build author display name
            var userDisplayName = user.FullName ?? user.Name.Replace("sitecore\\", "");

            // The comment is keyed by the main item, its language and resolved version, while
            // ItemId, FieldId and the field's current value and name describe what was commented
            // on. AuthorDisplayName joins the agent profile name and the executing user with no
            // space, e.g. "Writer(executed by editor)". The user part is the full name, or else
            // the account name with its "sitecore\" prefix removed. Created uses local time,
            // unlike the UTC stamps on related tags.
            var comment = new Comment
            {
                MainItemId = mainItemId,
                Language = mainItemLanguage,
                Version = mainItemVersion,
                ItemId = itemId,
                FieldId = field?.ID.Guid,
                RangeStart = addCommentArgs.RangeStart,
                RangeEnd = addCommentArgs.RangeEnd,
                Author = user.Name,
                AuthorDisplayName = context.Agent.ProfileName + "(executed by " + userDisplayName + ")",
                Created = DateTime.Now,
                FieldValue = field?.Value,
                FieldName = field?.Name,
                ItemName = targetItem.Name,
                Text = addCommentArgs.Comment
            };

            // Add related tags if provided
            if (addCommentArgs.Tags != null && addCommentArgs.Tags.Any())
            {
                // Resolve tags from settings
                // Build a dictionary for quick label/name lookup from main item
                var labelToItem = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
                // Tags are resolved from the main item at mainItemLanguage and the resolved
                // version, not from the target item; keys are trimmed and lowercased, and when two
                // tags share a label the later one wins.
                var mainLang = Sitecore.Globalization.Language.Parse(mainItemLanguage);
                var mainVer = Sitecore.Data.Version.Parse(mainItemVersion);
                var mainItemForTags = database.GetItem(Sitecore.Data.ID.Parse(mainItemId.ToString()), mainLang, mainVer);
                
                // When the main item cannot be loaded at that language and version, the map stays
                // empty and every requested tag is dropped.
                if (mainItemForTags != null)
                {
                    var tagItems = _ixrovikSettings.GetCommentsTags(mainItemForTags);
                    foreach (var tagItem in tagItems)
                    {
                        var label = string.IsNullOrWhiteSpace(tagItem["Label"]) ? tagItem.Name : tagItem["Label"];
                        if (!string.IsNullOrWhiteSpace(label))
                            labelToItem[label.Trim().ToLowerInvariant()] = tagItem;
                    }
                }

                var related = new List<CommentRelatedItem>();
                // Requested labels are matched case-insensitively after trimming; labels with no
                // matching tag item are skipped without error, and RelatedItems is set only if at
                // least one matched.
                foreach (var label in addCommentArgs.Tags.Where(t => !string.IsNullOrWhiteSpace(t)))
                {
                    var key = label.Trim().ToLowerInvariant();
                    if (labelToItem.TryGetValue(key, out var tagItem))
                    {
                        related.Add(new CommentRelatedItem
                        {
                            ItemId = tagItem.ID.Guid,
                            Created = DateTime.UtcNow,
                            CreatedBy = user?.Name
                        });
                    }
                }
                
                if (related.Any())
                    comment.RelatedItems = related;
            }

            // Get main item using Sitecore's API with proper version handling
            Sitecore.Globalization.Language mainItemLang = Sitecore.Globalization.Language.Parse(mainItemLanguage);
            // The main item is loaded again at mainItemLanguage and the resolved version because
            // CommentsService receives that item rather than the one found in itemLanguage; if it
            // cannot be loaded, nothing is saved.
            Sitecore.Data.Version mainItemVer = Sitecore.Data.Version.Parse(mainItemVersion);
            
            // Get item using Sitecore's standard API with language and version
            var mainItemForService = database.GetItem(Sitecore.Data.ID.Parse(mainItemId.ToString()), mainItemLang, mainItemVer);
            
            if (mainItemForService == null)
                return new ToolCallResult { Error = "Main item not found" };

            // The success message reads comment.Id after this call returns.
            await _commentsService.CreateOrUpdateCommentAsync(mainItemForService, comment);

            return new ToolCallResult { Message = "Comment created: " + comment.Id.ToString() };
        }

        /// <summary>
        /// JSON argument shape; properties missing from the payload keep their defaults, so
        /// MainItemVersion becomes 0 and RangeStart and RangeEnd stay null.
        /// </summary>
        public class AddCommentArgs
        {
            [JsonProperty("comment")]
            public string Comment { get; set; }

            // Preferred: single target identifier (GUID or path)
            [JsonProperty("itemId")]
            public string? ItemId { get; set; }

            // Alias for itemId
            [JsonProperty("componentId")]
            public string? ComponentId { get; set; }

            [JsonProperty("fieldId")]
            public string FieldId { get; set; }

            [JsonProperty("field")]
            public string? Field { get; set; }

            [JsonProperty("tags")]
            public List<string>? Tags { get; set; }

            /// <summary>
            /// Stored on the Comment as given; this method does not compare the offsets with the
            /// field text.
            /// </summary>
            [JsonProperty("rangeStart")]
            public int? RangeStart { get; set; }

            [JsonProperty("rangeEnd")]
            public int? RangeEnd { get; set; }

            [JsonProperty("itemLanguage")]
            public string ItemLanguage { get; set; }

            [JsonProperty("mainItemId")]
            public string MainItemId { get; set; }

            [JsonProperty("mainItemLanguage")]
            public string MainItemLanguage { get; set; }

            [JsonProperty("mainItemVersion")]
            public int MainItemVersion { get; set; }
        }
    }
}
