/*
 * Lets an AI agent get a text description of an image stored in, or referenced by, a Sitecore
 * item. ExecuteAsync parses the arguments and resolves the media item through
 * GetMediaItemForDescription. It scales that image to 512 and sends it as a base64 data URL in one
 * user chat message. The chat model comes from the tool item's Model field, or else from the agent
 * profile. The model's reply text becomes the result's Message; each failure along the way returns
 * an Error, and incomplete or blank arguments return null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Utils;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Resources.Media;
using Version = Sitecore.Data.Version;

namespace Ixrovik.Ai.Functions
{
    public class GetImageDescriptionFunction : BaseAgentFunction
    {
        private readonly SpecialFieldsSupport _specialFieldsSupport;
        
        public GetImageDescriptionFunction(SpecialFieldsSupport specialFieldsSupport, ITraceLog traceLog) : base(traceLog)
        {
            _specialFieldsSupport = specialFieldsSupport;
        }

        public override string FunctionName => "get-image-description";
        public override string Description => "Get a description of the image";
        public override ID ToolTemplateId => ImageDescriptionToolTemplateId;
        public override string DefaultFolderName => "Images";
        /// <summary>
        /// Parsed once when the class is initialized; ToolTemplateId returns this same ID.
        /// </summary>
        public static readonly ID ImageDescriptionToolTemplateId =
            ID.Parse("{2e3c9b8f-4d5a-4a8a-9c1f-7b2d6a1c3e4f}");

        /// <summary>
        /// Advertises itemId, field and language as required and version as optional.
        /// GetImageDescriptionArgs also has ComponentId, used when itemId is empty, but this schema
        /// does not list it.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var args = new GptFunctionParameters
            {
                properties = new Dictionary<string, GptFunctionParameter>()
                {
                    { "itemId", new GptFunctionParameter { type = "string", description = "The id of the item (or component)." } },
                    { "field", new GptFunctionParameter { type = "string", description = "The name or ID of the field that contains the image" } },  
                    { "language", new GptFunctionParameter { type = "string", description = "Required. Item language (e.g. 'en')." } },
                    { 
                        "version",
                        new GptFunctionParameter()
                        {
                            type = "integer",
                            description = "Optional. Item version (0 for latest)."
                        } 
                    }
                },
                required = new List<string>(){"itemId", "field", "language"}
            };
            return Task.FromResult(args);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // No work is done until isComplete is true; until then the caller gets null instead of
            // a result.
            if (!isComplete)
                return null;
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;                
            }
            
            var functionArgs = ParseFunctionArgs<GetImageDescriptionArgs>(args);
            
            if (functionArgs == null)
            {
                return null;
            }
            
            // Field is required even when the item turns out to be an image itself, because this
            // check runs before the media item is resolved.
            if (string.IsNullOrEmpty(functionArgs?.Field))
            {
                return new ToolCallResult() { Error = "Field is missing" };
            }

            var mediaItem = GetMediaItemForDescription(context, functionArgs);
            if(mediaItem == null) 
            {
                return new ToolCallResult() { Error = "Media item not found" };
            }

            // The resolved item is cast to MediaItem, so any non-null item returned by
            // GetMediaItemForDescription is treated as media; 512 is the scaling size passed to
            // the serializer.
            var base64 = ImageSerializer.GetScaledBase64Image((MediaItem)mediaItem, 512);
            
            var messageContents = new List<object>()
            {
                new TextChatContent() { Type = "text", Text = "Please describe the image" },
                new ImageChatContent() { Type = "image_url", ImageUrl = new ChatUrl() { Url = $"data:image/jpeg;base64,{base64}" }}
            };
            
            var messages = new List<ChatMessage>()
            {
                new ChatMessage()
                {
                    Role = "user",
                    Content = messageContents
                }
            };

            // Resolve profile and model
            var profile = context.Agent?.ProfileId != null ? AiHelper.GetAgentProfile(context.Agent.ProfileId.Value) : AiHelper.GetDefaultAgentProfile();
            // The profile comes from the agent's ProfileId when one is set, otherwise the default
            // profile; without a profile no model can be chosen.
            if (profile == null)
            {
                return new ToolCallResult { Error = "AI profile not configured" };
            }

            Item modelItem = null;
            var toolItem = context.ToolItem;
            // A Model reference on the tool item overrides the profile's model; it is read from
            // the tool item's own database and language.
            if (toolItem != null)
            {
                var overrideModelId = FieldUtils.GetReferenceTargetId(toolItem, "Model");
                if (overrideModelId != null)
                {
                    modelItem = toolItem.Database.GetItem(overrideModelId, toolItem.Language);
                }
            }

            if (modelItem == null)
            {
                modelItem = profile.GetModelItem();
            }

            if (modelItem == null)
            {
                return new ToolCallResult { Error = "AI model not found" };
            }

            var aiModel = AiModel.FromItem(modelItem);
            // The client is built for the model item's database; a null client is reported as an
            // error rather than thrown.
            var chatGpt = ChatGptApiClient.Create(aiModel, TraceLog, modelItem?.Database);
            
            if (chatGpt == null)
            {
                return new ToolCallResult { Error = "Failed to create AI client" };
            }
            
            var response = await chatGpt.GetResponse(aiModel, messages);
            // A reply whose content is empty or whitespace counts as a failure and falls through
            // to the error below.
            if (response != null && !string.IsNullOrWhiteSpace(response.Content))
            {
                return new ToolCallResult()
                {
                    Message = response.Content
                };
            }
            
            return new ToolCallResult() { Error = "Failed to generate image description" };
        }
        
        /// <summary>
        /// itemId wins over ComponentId, and lookups always use the master database. A Version of
        /// null or less than or equal to 0 means latest, so Version 0 gives the latest version and
        /// Version 3 asks for version 3 exactly.
        /// </summary>
        private Item GetMediaItemForDescription(AgentFunctionCallContext context, GetImageDescriptionArgs functionArgs)
        {
            var itemIdToUse = !string.IsNullOrEmpty(functionArgs.ItemId) ? functionArgs.ItemId : functionArgs.ComponentId;
            var database = Factory.GetDatabase("master");
            var language = Language.Parse(functionArgs.Language);
            var version = functionArgs.Version is null or <= 0 ? Version.Latest : Version.Parse((int)functionArgs.Version.Value);
            var item = database.GetItem(itemIdToUse, language, version);
            
            if (item == null)
                return null;

            // Check if it's a media item directly
            if (item.TemplateID == Sitecore.TemplateIDs.UnversionedImage
                || item.TemplateID == Sitecore.TemplateIDs.VersionedImage
                || item.TemplateID == Sitecore.Data.ID.Parse("daf085e8-602e-43a6-8299-038ff171349f")
                || item.TemplateID == Sitecore.Data.ID.Parse("eb3fb96c-d56b-4ac9-97f8-f07b24bb9bf7"))
            {
                // If the item's template is one of the two built-in image templates or one of the
                // two literal template IDs above, the item itself is the media and the field
                // argument is not used.
                return item;
            }

            // Otherwise, try to get the media from the field
            var field = GetFieldByNameOrId(item, functionArgs.Field);
            // Otherwise the named field must exist on the item; a missing field ends the lookup
            // with null, which the caller reports as "Media item not found".
            if (field == null)
                return null;

            var mediaId = _specialFieldsSupport.GetMediaIdFromImageField(field);
            if (mediaId != null)
            {
                // The referenced media item is loaded from the source item's database and
                // language, in its latest version.
                return item.Database.GetItem(mediaId, item.Language);
            }

            return null;
        }

        /// <summary>
        /// Holds the deserialized tool arguments; Version is nullable so an omitted value and 0
        /// both select the latest version.
        /// </summary>
        public class GetImageDescriptionArgs
        {
              public string ItemId { get; set; }
              public string ComponentId { get; set; }
              public string Field { get; set; }
              public string Language { get; set; }
              public int? Version { get; set; }
        }
    }
}
