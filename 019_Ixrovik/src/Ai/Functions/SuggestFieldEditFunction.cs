/*
 * Records a field change proposed by the AI as a pending suggested edit on a Sitecore item rather
 * than writing the field. ExecuteAsync checks the arguments, loads the target item in the
 * requested language and version from the master database, and resolves the field. It then works
 * out which version of the main page item the suggestion belongs to: from the arguments, then the
 * agent's context items, then the session item, then the latest version. Finally it hands the
 * SuggestedEdit and the loaded main item to SuggestedEditsService. The field's current value is
 * captured as OldValue when the suggestion is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai.Clients;
using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data;
using Sitecore.Configuration;
using Sitecore.Mvc.Extensions;
using System.Web;
using Ixrovik.Operations;
using Ixrovik.Models;
using Ixrovik.SuggestedEdits;

namespace Ixrovik.Ai.Functions
{
    public class SuggestFieldEditFunction : BaseAgentFunction
    {
        /// <summary>
        /// Argument model for ExecuteAsync; ItemId and ComponentId name the same target, and ItemId
        /// wins when both are set.
        /// </summary>
        public class EditFieldFunctionArgs
        {
            // Prefer itemId (component or page item). componentId is accepted as an alias.
            public string ItemId { get; set; }
            public string ComponentId { get; set; }
            public string Field { get; set; }
            public string Value { get; set; }
            // Required language; optional version (0 or empty for latest)
            public string Language { get; set; }
            public int? Version { get; set; }
            // Required: main item context for the suggestion
            public string MainItemId { get; set; }
            public string MainItemLanguage { get; set; }
            /// <summary>
            /// Not nullable, so an omitted mainItemVersion arrives as 0 and starts the version
            /// lookup in ExecuteAsync.
            /// </summary>
            public int MainItemVersion { get; set; }
        }

        private readonly SuggestedEditsService _suggestedEditsService;

        public SuggestFieldEditFunction(ITraceLog traceLog, SuggestedEditsService suggestedEditsService) : base(traceLog) 
        {
            _suggestedEditsService = suggestedEditsService;
        }

        public override string FunctionName => "suggest-field-edit";
        public override string Description => "Suggest a field edit";

        public override string DefaultFolderName => "Collaboration";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // mainItemVersion is listed as required, yet a 0 value is still accepted and resolved
            // later.
            return Task.FromResult(new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "itemId", new GptFunctionParameter { type = "string", description = "The id of the item to update (component or page). Prefer itemId; componentId is accepted as an alias." } },
                    { "componentId", new GptFunctionParameter { type = "string", description = "Alias for itemId. Prefer itemId." } },
                    { "field", new GptFunctionParameter { type = "string", description = "The name or ID of the field to update" } },
                    { "value", new GptFunctionParameter { type = "string", description = "The suggested field value" } },
                    { "language", new GptFunctionParameter { type = "string", description = "Required. Item language (e.g. 'en')." } },
                    { "version", new GptFunctionParameter { type = "integer", description = "Optional. Item version (0 for latest)." } },
                    { "mainItemId", new GptFunctionParameter { type = "string", description = "Required. Main page item ID." } },
                    { "mainItemLanguage", new GptFunctionParameter { type = "string", description = "Required. Main page language." } },
                    { "mainItemVersion", new GptFunctionParameter { type = "integer", description = "Required. Main page version." } },
                },
                required = new List<string> { "itemId", "field", "value", "language", "mainItemId", "mainItemLanguage", "mainItemVersion" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            // Blank arguments, like a null parse result below, return null rather than an Error
            // result.
            if (string.IsNullOrWhiteSpace(args)) return null;

            var suggestEditFieldFunctionArgs = ParseFunctionArgs<EditFieldFunctionArgs>(args);
            if (suggestEditFieldFunctionArgs == null) return null;

            // ComponentId is used only when ItemId is null or empty; a whitespace-only ItemId is
            // still taken as the id.
            string providedId = !string.IsNullOrEmpty(suggestEditFieldFunctionArgs.ItemId) ? suggestEditFieldFunctionArgs.ItemId : suggestEditFieldFunctionArgs.ComponentId;
            if (string.IsNullOrEmpty(providedId)) return new ToolCallResult() { Error = "itemId is required" };

            // Enforce explicit language and main item context for precise targeting
            if (string.IsNullOrWhiteSpace(suggestEditFieldFunctionArgs.Language))
                return new ToolCallResult() { Error = "language is required" };
            if (string.IsNullOrWhiteSpace(suggestEditFieldFunctionArgs.MainItemId))
                return new ToolCallResult() { Error = "mainItemId is required" };
            if (string.IsNullOrWhiteSpace(suggestEditFieldFunctionArgs.MainItemLanguage))
                return new ToolCallResult() { Error = "mainItemLanguage is required" };

            // Lookup the specific item and field by language/version using master DB
            var database = Factory.GetDatabase("master");
            var lang = Sitecore.Globalization.Language.Parse(suggestEditFieldFunctionArgs.Language);
            // A null, 0 or negative version means the latest; for example 3 loads version 3 and 0
            // loads the newest.
            var version = (suggestEditFieldFunctionArgs.Version.HasValue && suggestEditFieldFunctionArgs.Version.Value > 0)
                ? Sitecore.Data.Version.Parse(suggestEditFieldFunctionArgs.Version.Value)
                : Sitecore.Data.Version.Latest;
            // The item must exist in master in that language and version, otherwise the call ends
            // with "Component not found".
            var item = database.GetItem(ID.Parse(providedId), lang, version);
            if (item == null) return new ToolCallResult() { Error = "Component not found" };

            var field = GetFieldByNameOrId(item, suggestEditFieldFunctionArgs.Field);
            if (field == null) return new ToolCallResult() { Error = "Unknown field" };

            // The main item id is parsed once here and reused both for context matching and for
            // the final lookup.
            var mainItemId = Guid.Parse(suggestEditFieldFunctionArgs.MainItemId);
            var mainItemVersion = suggestEditFieldFunctionArgs.MainItemVersion;
            var mainItemLanguage = suggestEditFieldFunctionArgs.MainItemLanguage;
            
            // If version is 0 or not provided, try to resolve from agent context
            if (mainItemVersion <= 0)
            {
                if (context?.Agent?.Context?.Items != null)
                {
                    // Matching compares strings, and Guid.ToString() gives the lowercase
                    // hyphenated form without braces, so a descriptor's Id must be in that form
                    // and its Language spelled the same to match.
                    var mainItemDescriptor = context.Agent.Context.Items.FirstOrDefault(i => 
                        i.Id == mainItemId.ToString() && 
                        i.Language == mainItemLanguage);
                    
                    if (mainItemDescriptor != null && mainItemDescriptor.Version > 0)
                    {
                        mainItemVersion = mainItemDescriptor.Version;
                    }
                }
                
                // If still not resolved, try session item
                if (mainItemVersion <= 0 && context?.Session?.Item != null)
                {
                    // The session item is used only when the agent context gave no positive
                    // version, and only if it is the same main item in the same language.
                    if (context.Session.Item.Id == mainItemId.ToString() &&
                        context.Session.Item.Language == mainItemLanguage &&
                        context.Session.Item.Version > 0)
                    {
                        mainItemVersion = context.Session.Item.Version;
                    }
                }
            }
            
            // The edit is built before the main item is confirmed to exist; its MainItemVersion is
            // overwritten below once that item is loaded.
            var suggestedEdit = new SuggestedEdit
            {
                // Main edit operation identifiers (page or top-level item being edited)
                MainItemId = mainItemId,
                MainItemVersion = mainItemVersion,
                MainItemLanguage = mainItemLanguage,
                // Component/sub-item identification
                ItemId = Guid.Parse(providedId),
                FieldId = field.ID.Guid,
                // Authorship / moderation metadata
                Author = user.Name,
                AuthorDisplayName = user.FullName + " (AI)",
                Created = DateTime.Now,
                Updated = DateTime.Now,
                // Pending until reviewed, since this creates a suggestion rather than applying an edit
                Status = "pending",
                Type = "FieldValue",
                // Field edit data
                OldValue = field.Value,
                NewValue = suggestEditFieldFunctionArgs.Value,
                Id = Guid.NewGuid(),
                UpdatedBy = user.Name
            };

            // Update the version to match the actual main item version before creating the suggestion
            var mainItemLang = Sitecore.Globalization.Language.Parse(mainItemLanguage);
            // If no version was resolved, the latest is loaded; for example, with versions 1 to 4
            // and nothing in context, version 4 is loaded and stored.
            var mainItemVer = mainItemVersion > 0 ? Sitecore.Data.Version.Parse(mainItemVersion) : Sitecore.Data.Version.Latest;
            var mainItem = database.GetItem(ID.Parse(mainItemId.ToString()), mainItemLang, mainItemVer);
            if (mainItem == null) return new ToolCallResult() { Error = "Main item not found" };
            
            // The stored version always comes from the loaded item, so a Latest lookup is saved as
            // a concrete number rather than 0.
            suggestedEdit.MainItemVersion = mainItem.Version.Number;
            
            // Create a pending suggestion instead of applying directly
            await _suggestedEditsService.CreateOrUpdateSuggestedEditAsync(mainItem, suggestedEdit);

            // The new suggestion's Guid is returned so later calls can refer to it.
            return new ToolCallResult { Message = "Suggestion created: " + suggestedEdit.Id.ToString() };
        }
    }
}
