/*
 * Implements the edit-image agent tool. It checks the arguments the model sends, collects one or
 * more source images from agent documents, media library items, or an item's picture field, sends
 * them with a prompt to an image client, and saves the result as a new media item. ExecuteAsync
 * drives the whole flow. EditImageAndCreateMediaItem makes the AI call, creates the media item and
 * records the cost. AssignGeneratedImageToFieldAsync writes the new image into a field, under a
 * field lock, when a target field was found. That field can come from the agent's field-picker
 * context or from the itemId and field arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using HtmlAgilityPack;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Utils;
using Ixrovik.Services;
using Ixrovik.Themes;
using Ixrovik.Configuration;
using Ixrovik.Operations;
using Ixrovik.Search;
using Sitecore.Data.Items;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.Fields;
using Sitecore.Data;
using Ixrovik.Link;

using Sitecore.Globalization;
using Sitecore.Resources.Media;
using DocumentFormat.OpenXml;
using System.IO;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Agent function that edits images rather than creating them from scratch. It reuses the
    /// shared image-generation parameters and the user-folder logic from its base class.
    /// </summary>
    public class EditImageFunction : BaseImageGenerationFunction
    {
        /// <summary>
        /// Template ID for Edit Image Tool
        /// </summary>
        public static readonly ID EditImageToolTemplateId = ID.Parse("{8f2e4a6b-3c5d-4e7f-9a1b-2d3e4f5a6b7c}");

        private readonly SpecialFieldsSupport _specialFieldsSupport;
        private readonly IxrovikSettings _ixrovikSettings;
        /// <summary>
        /// Optional dependency. When it is null, documentIds in the arguments are ignored, and no
        /// error is reported for them.
        /// </summary>
        private readonly Services.IAgentDocumentRepository? _agentDocumentRepository;
        private readonly ISchemaRestrictionGuard _schemaRestrictionGuard;
        private readonly QuotaService _quotaService;
        /// <summary>
        /// Used only when a generated image is written back into a field: it locks the field,
        /// applies the edit and releases the lock.
        /// </summary>
        private readonly EditService _editService;
        private readonly IPageItemLookup _pageItemLookup;

        public EditImageFunction(SpecialFieldsSupport specialFieldsSupport, ImageGenerator imageGenerator,
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            ISchemaRestrictionGuard schemaRestrictionGuard,
            QuotaService quotaService,
            EditService editService,
            IPageItemLookup pageItemLookup,
            Services.IAgentDocumentRepository? agentDocumentRepository = null)
            : base(traceLog)
        {
            _specialFieldsSupport = specialFieldsSupport;
            _ixrovikSettings = ixrovikSettings;
            _schemaRestrictionGuard = schemaRestrictionGuard;
            _quotaService = quotaService;
            _editService = editService;
            _pageItemLookup = pageItemLookup;
            _agentDocumentRepository = agentDocumentRepository;
        }

        public override string FunctionName => "edit-image";
        
        public override string Description => "Edit an existing image using AI. Can edit images from picture fields or media items directly.";

        public override ID ToolTemplateId => EditImageToolTemplateId; // Edit Image Tool template

        public override IReadOnlyList<string> GetRequiredFieldNames()
        {
            // The tool item needs only a Model reference. ExecuteAsync can still fall back to the
            // settings default image model when the field is empty.
            return new[] { "Model" };
        }

        public override Dictionary<string, string> GetDefaultConfiguration(Item settingsRoot)
        {
            // Returns an empty dictionary when there is no settings root, no "Ai Models" child, or
            // no descendant of that folder uses the "Ai Image Model" template.
            var defaults = new Dictionary<string, string>();
            var modelsFolder = settingsRoot?.Children["Ai Models"];
            if (modelsFolder != null)
            {
                // The search covers the whole subtree, so a model in a nested subfolder still
                // counts. When several match, the first descendant in traversal order wins.
                var modelItem = modelsFolder.Axes.GetDescendants()
                    .FirstOrDefault(i => i.TemplateName == "Ai Image Model");
                if (modelItem != null) defaults["Model"] = modelItem.ID.ToString();
            }
            return defaults;
        }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // The schema offers three ways to supply images: documentIds, mediaItemIds, or
            // itemId/componentId with an optional field. None of them is required here, because
            // ExecuteAsync checks afterwards that at least one image was actually collected.
            var properties = new Dictionary<string, GptFunctionParameter>
            {
                ["itemId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "The id of the item containing the image field (component or page), or a media item to edit directly. Prefer itemId; componentId is accepted as an alias"
                },
                ["componentId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Alias for itemId. Prefer itemId."
                },
                ["field"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "The name or ID of the image field to edit (omit if itemId is a media item)"
                },
                ["documentIds"] = new GptFunctionParameter
                {
                    type = "array",
                    description = "Optional. Array of agent document IDs to use as input images",
                    items = new ArrayItems { type = "string" }
                },
                ["mediaItemIds"] = new GptFunctionParameter
                {
                    type = "array", 
                    description = "Optional. Array of Sitecore media item IDs to use as input images",
                    items = new ArrayItems { type = "string" }
                },
                ["prompt"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Description of the changes to make to the image"
                },
                ["language"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Required. Item language (e.g. 'en')."
                },
                ["version"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = "Optional. Item version (0 for latest)."
                }
            };

            // Add shared parameters
            AddImageGenerationParameters(properties, context.ToolItem);

            // Only prompt and language are required. Both are checked again in ExecuteAsync,
            // because the model's output is not bound by the schema.
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string> { "prompt", "language" }
            });
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // When the arguments cannot be parsed, the display name is left as it is rather than
            // cleared.
            var args = ParseFunctionArgs<EditImageFunctionArgs>(extendedToolCall.Function.Arguments);
            if (args == null) return Task.CompletedTask;
            
            // The label depends only on whether a field was given. A call that uses documentIds or
            // mediaItemIds and no field is still labelled "media item".
            var sourceType = string.IsNullOrEmpty(args.Field) ? "media item" : "image field";
            extendedToolCall.DisplayName = $"Edit image from {sourceType}: '{args.Prompt}'";
            return Task.CompletedTask;
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            // Incomplete or empty calls return null, not an error result, so no work starts until
            // the arguments are final.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            var parsedArgs = ParseFunctionArgs<EditImageFunctionArgs>(args);
            if (parsedArgs == null) return new ToolCallResult { Error = "Invalid arguments" };

            if (string.IsNullOrEmpty(parsedArgs.Prompt))
                return new ToolCallResult { Error = "Prompt is required for image editing" };
            if (string.IsNullOrWhiteSpace(parsedArgs.Language))
                return new ToolCallResult { Error = "language is required" };

            // The agent's own profile is used when it has a ProfileId. Otherwise the default
            // profile is used. A missing profile stops the call before any image work starts.
            var profile = context.Agent != null && context.Agent.ProfileId.HasValue
                ? AiHelper.GetAgentProfile(context.Agent.ProfileId.Value)
                : AiHelper.GetDefaultAgentProfile();

            if (profile == null) return new ToolCallResult { Error = "AI profile not configured" };

            // Resolve model item
            Item modelItem = null;
            var toolItem = context.ToolItem;
            if (toolItem != null)
            {
                // The tool item's Model reference comes first and is read in the tool item's
                // language. The settings default, looked up under the profile item or the master
                // root, is used only when that reference is empty or points to a missing item.
                var modelId = FieldUtils.GetReferenceTargetId(toolItem, "Model");
                if (modelId != null) 
                {
                    modelItem = toolItem.Database.GetItem(modelId, toolItem.Language);
                }
            }
            if (modelItem == null)
            {
                var db = Factory.GetDatabase("master");
                var root = profile?.ProfileItem ?? db.GetRootItem();
                modelItem = _ixrovikSettings.GetDefaultImageModelItem(root);
            }
            if (modelItem == null) return new ToolCallResult { Error = "AI model not found. Check tool configuration or settings default!" };

            // Prepare source images
            var database = Factory.GetDatabase("master");
            // Language.Parse gets the raw argument, which is only checked for being non-blank
            // above.
            var language = Language.Parse(parsedArgs.Language);
            // A missing, zero or negative version means the latest version. For example, version 3
            // loads version 3 and version 0 loads the latest. The same language and version are
            // used for every item lookup below, except the media item found through a field.
            var version = (!parsedArgs.Version.HasValue || parsedArgs.Version.Value <= 0) ? Sitecore.Data.Version.Latest : Sitecore.Data.Version.Parse(parsedArgs.Version.Value);
            
            // Images are collected in order: agent documents first, then media items, then the
            // itemId source. The itemId source is used only when the first two produced nothing.
            // imageField and contextItem mark where the result will be written back. They do not
            // add images by themselves.
            var sourceImagesData = new List<byte[]>();
            Item sourceMediaItem = null;
            Field? imageField = null;
            Item? contextItem = null;

            // Option 1: Load images from agent documents
            if (parsedArgs.DocumentIds?.Count > 0 && _agentDocumentRepository != null)
            {
                TraceLog.Info<EditImageFunction>($"Loading {parsedArgs.DocumentIds.Count} images from agent documents");
                
                foreach (var documentIdOrName in parsedArgs.DocumentIds)
                {
                    // Document references may be file names. For example, "3f2a…c1.png" becomes
                    // "3f2a…c1" before the GUID is parsed. Entries that do not parse as a GUID are
                    // skipped without a log line.
                    var documentIdString = System.IO.Path.GetFileNameWithoutExtension(documentIdOrName) ?? documentIdOrName;
                    if (Guid.TryParse(documentIdString, out var documentId))
                    {
                        var document = await _agentDocumentRepository.GetDocumentByIdAsync(documentId);
                        // A document is used only if it has content and a content type starting
                        // with "image/". Others are logged and skipped, and the loop goes on.
                        if (document?.FileContent != null && document.ContentType?.StartsWith("image/") == true)
                        {
                            sourceImagesData.Add(document.FileContent);
                            TraceLog.Info<EditImageFunction>($"Loaded agent document image: {document.FileName} ({document.FileSize} bytes)");
                        }
                        else
                        {
                            TraceLog.Info<EditImageFunction>($"Agent document {documentIdOrName} not found or not an image - skipping");
                        }
                    }
                }
            }
            
            // Check if agent context has field information (from field picker selection)
            var agentFieldContext = context.Agent?.Context?.Field;
            // The field-picker context only sets the write-back target. It does not load the
            // field's current image as a source. A missing item or field is logged, not returned
            // as an error.
            if (agentFieldContext != null 
                && !string.IsNullOrEmpty(agentFieldContext.FieldId) 
                && agentFieldContext.Item != null)
            {
                TraceLog.Info<EditImageFunction>($"AI Image Edit: Using field context - FieldId={agentFieldContext.FieldId}, ItemId={agentFieldContext.Item.Id}");
                
                // Try to get the image from the specified field
                if (ID.TryParse(agentFieldContext.Item.Id, out var contextItemId) && ID.TryParse(agentFieldContext.FieldId, out var contextFieldId))
                {
                    var ctxItem = database.GetItem(contextItemId, language, version);
                    if (ctxItem != null)
                    {
                        imageField = ctxItem.Fields[contextFieldId];
                        // contextItem is set even when the field is missing on the item. It is
                        // later used to work out the page item for the edit operation.
                        contextItem = ctxItem; // Capture for later use
                        if (imageField != null)
                        {
                            // Schema restriction check: only allow editing fields on items of the restricted template
                            var toolStack = context?.Session?.Item != null ? Helper.GetItem(context.Session.Item) : null;
                            // A restricted field ends the call with the guard's message before any
                            // image is generated.
                            if (!_schemaRestrictionGuard.IsFieldAllowed(ctxItem, imageField, toolStack, out var restrictErr))
                                return new ToolCallResult { Error = restrictErr };

                            TraceLog.Info<EditImageFunction>($"AI Image Edit: Found image field '{imageField.Name}' on item '{ctxItem.Name}'");
                        }
                        else
                        {
                            TraceLog.Info<EditImageFunction>($"AI Image Edit: Field {contextFieldId} not found on item {ctxItem.Name}");
                        }
                    }
                    else
                    {
                        TraceLog.Info<EditImageFunction>($"AI Image Edit: Item {contextItemId} not found");
                    }
                }
            }

            // Option 2: Load images from media library
            if (parsedArgs.MediaItemIds?.Count > 0)
            {
                TraceLog.Info<EditImageFunction>($"Loading {parsedArgs.MediaItemIds.Count} images from media library");
                
                foreach (var mediaItemIdString in parsedArgs.MediaItemIds)
                {
                    // IDs that do not parse, items that do not exist, and items whose media stream
                    // cannot be read are all skipped without an error. The call only fails later
                    // if no image at all was collected.
                    if (ID.TryParse(mediaItemIdString, out var mediaId))
                    {
                        var mediaItem = database.GetItem(mediaId, language, version);
                        if (mediaItem != null)
                        {
                            var imageData = GetImageDataFromMediaItem(mediaItem);
                            if (imageData != null)
                            {
                                sourceImagesData.Add(imageData);
                                // Only the first loaded media item is kept. Its parent is a
                                // candidate target folder for the result.
                                sourceMediaItem = sourceMediaItem ?? mediaItem; // Keep first one for folder context
                                TraceLog.Info<EditImageFunction>($"Loaded media library image: {mediaItem.Name}");
                            }
                        }
                    }
                }
            }

            // itemId wins over componentId when both are given. componentId is used only when
            // itemId is empty.
            var itemIdToResolve = !string.IsNullOrEmpty(parsedArgs.ItemId) ? parsedArgs.ItemId : parsedArgs.ComponentId;
            // This branch runs only when documents and media items gave no image. A given itemId
            // is ignored when an earlier source succeeded, even if it is not a valid ID.
            if (sourceImagesData.Count == 0 && !string.IsNullOrEmpty(itemIdToResolve))
            {
                if (!ID.TryParse(itemIdToResolve, out var itemId))
                {
                    return new ToolCallResult { Error = "Invalid item ID" };
                }

                var sourceItem = database.GetItem(itemId, language, version);
                if (sourceItem == null)
                {
                    return new ToolCallResult { Error = "Item not found" };
                }
                // This overwrites any item taken from the field-picker context, so an explicit
                // itemId decides which item the write-back uses as its context.
                contextItem = sourceItem;

                // Option 3.1: Single item + field specified -> use that field's image as a source
                if (!string.IsNullOrEmpty(parsedArgs.Field))
                {
                    // Replaces any field set from the field-picker context. When no field is
                    // given, imageField keeps that earlier value and the result may still be
                    // written there.
                    imageField = GetFieldByNameOrId(sourceItem, parsedArgs.Field);
                    if (imageField == null)
                        return new ToolCallResult { Error = "Field not found" };
                    // Both "picture" and "image" field type keys are accepted. Other field types
                    // are rejected before the guard and media lookups run.
                    if (imageField.TypeKey != "picture" && imageField.TypeKey != "image")
                        return new ToolCallResult { Error = "Field is not an image field" };

                    // Schema restriction check: only allow editing fields on items of the restricted template
                    var toolStack = context?.Session?.Item != null ? Helper.GetItem(context.Session.Item) : null;
                    if (!_schemaRestrictionGuard.IsFieldAllowed(sourceItem, imageField, toolStack, out var restrictErr))
                        return new ToolCallResult { Error = restrictErr };

                    // The field must already point at a media item. An empty picture field cannot
                    // be edited and returns a hint to generate an image instead.
                    var mediaId = _specialFieldsSupport.GetMediaIdFromImageField(imageField);
                    if (mediaId == null) return new ToolCallResult { Error = "No image found in field. Consider generating an image instead." };

                    // Looked up without the requested language or version, so the database's
                    // default language and latest version apply to the referenced media item.
                    sourceMediaItem = database.GetItem(mediaId);
                    if (sourceMediaItem == null) return new ToolCallResult { Error = "Source media item not found" };
                }
                else
                {
                    // Option 3.2: Single item + no field -> treat item itself as image (media item)
                    if (!ItemSerializer.IsImageMediaItem(sourceItem))
                        return new ToolCallResult { Error = "Item is not an image media item. Provide field to edit a picture field." };
                    sourceMediaItem = sourceItem;
                }

                var currentImageData = GetImageDataFromMediaItem(sourceMediaItem);
                if (currentImageData == null)
                    return new ToolCallResult { Error = "Could not extract image data from source image" };
                sourceImagesData.Add(currentImageData);
            }

            // Validate we have at least one source image
            if (sourceImagesData.Count == 0)
            {
                // Reached when every source was missing, skipped or unreadable. For example,
                // documentIds that are all non-images with no itemId end here.
                return new ToolCallResult { Error = "No source images provided. Specify documentIds, mediaItemIds, or itemId with field." };
            }


            // Determine target folder
            Item targetFolder = null;
            // Folder choice in order of preference: the tool's "Default Media Folder", then the
            // folder of the first source media item, then the media library root. The result is
            // then passed through the base class's user-folder step.
            if (toolItem != null)
            {
                var folderId = FieldUtils.GetReferenceTargetId(toolItem, "Default Media Folder");
                if (folderId != null)
                {
                    targetFolder = database.GetItem(folderId, language);
                    if (targetFolder != null)
                    {
                        TraceLog.Info<EditImageFunction>($"Using default media folder from tool item: {targetFolder.ID}");
                    }
                }
            }
            
            if (targetFolder == null && sourceMediaItem != null)
            {
                targetFolder = sourceMediaItem.Parent;
            }
            
            // Fallback to media library root if no specific folder is set
            if (targetFolder == null)
            {
                targetFolder = database.GetItem(Sitecore.ItemIDs.MediaLibraryRoot, language);
            }

            // Add user folder to the target path
            targetFolder = GetTargetFolderWithUserFolder(toolItem, targetFolder, user);

            // Edit image and create new media item
            var size = !string.IsNullOrEmpty(parsedArgs.Size) ? parsedArgs.Size : "1024x1024";
            var moderation = !string.IsNullOrEmpty(parsedArgs.Moderation) ? parsedArgs.Moderation : "auto";
            // The user name also keys quota recording, so calls without a user are charged under
            // "unknown". A null media ID here means the edit or media creation failed inside the
            // helper.
            var (mediaItemId, imageCost) = await EditImageAndCreateMediaItem(ImageBaseClient.Create(modelItem, TraceLog), sourceImagesData, parsedArgs.Prompt, size, moderation, targetFolder, user?.Name ?? "unknown", context);
            
            // Assign generated media to the field if we have a field context
            if (imageField != null && !string.IsNullOrEmpty(mediaItemId))
            {
                var newMediaId = ID.Parse(mediaItemId);
                var fieldValue = _specialFieldsSupport.GetImageFieldValue(imageField, newMediaId);
                var assignmentError = await AssignGeneratedImageToFieldAsync(callId, imageField, contextItem, fieldValue, user, context);
                if (!string.IsNullOrWhiteSpace(assignmentError))
                {
                    // The new media item already exists and its cost is still reported, so this
                    // result carries both the error and ImageCost.
                    return new ToolCallResult
                    {
                        Error = $"Image edited successfully, but assigning it to the field failed: {assignmentError}",
                        ImageCost = imageCost
                    };
                }
            }

            // A failed edit is reported in Message, not Error, with a cost of 0 coming from the
            // helper's failure return.
            return new ToolCallResult
            {
                Message = mediaItemId != null ? $"Image edited successfully. Media item ID: {mediaItemId}" : "Image editing failed",
                ImageCost = imageCost
            };
        }
        
        /// <summary>
        /// Returns null on success and an error message otherwise. Callers treat any non-blank
        /// return as a failed assignment.
        /// </summary>
        private async Task<string?> AssignGeneratedImageToFieldAsync(
            string? callId,
            Field imageField,
            Item? contextItem,
            string fieldValue,
            User? user,
            AgentFunctionCallContext context)
        {
            // Both checks run before a lock is taken, so these early returns never leave a field
            // locked.
            if (imageField?.Item == null)
            {
                return "Image field item not found";
            }

            if (context?.Session == null)
            {
                return "No active edit session found";
            }

            // A random agent ID is used when there is no agent. The same value is passed to both
            // the lock and the release, so the release always matches the lock taken here.
            var agentId = context.Agent?.Id ?? Guid.NewGuid();
            // The edit is always recorded as an AI edit. When a user is passed in, its Ai flag is
            // forced to true and a missing AgentId is filled from the agent.
            var editUser = user ?? new User
            {
                Name = context.Session.User?.Name ?? "unknown",
                Ai = true,
                AgentId = context.Agent?.Id.ToString()
            };

            if (!editUser.Ai)
            {
                editUser.Ai = true;
            }

            if (string.IsNullOrWhiteSpace(editUser.AgentId) && context.Agent != null)
            {
                editUser.AgentId = context.Agent.Id.ToString();
            }

            // The lock is tied to the item, the field, the agent ID and the edit session. When it
            // cannot be taken, its error, or a generic message, is returned and no edit is made.
            var lockResult = _editService.LockFieldForAgent(
                new ItemDescriptor(imageField.Item),
                imageField.ID.Guid,
                agentId,
                context.Session.SessionId);

            if (!lockResult.Success)
            {
                return lockResult.Error ?? "Failed to acquire field lock";
            }

            // The finally block releases the agent's field locks even when finding the page item
            // or running the edit throws. The exception itself still reaches the caller.
            try
            {
                // The main item is taken from the first of these that is non-null: the page item
                // found for the context item or the field's item, the session's item, the context
                // item, and finally the field's own item.
                var mainItem = _pageItemLookup?.FindPageItem(contextItem ?? imageField.Item)
                    ?? (context.Session.Item != null ? Helper.GetItem(context.Session.Item) : null)
                    ?? contextItem
                    ?? imageField.Item;

                var editFieldOperation = new EditFieldOperation
                {
                    Id = string.IsNullOrWhiteSpace(callId) ? Guid.NewGuid().ToString() : callId,
                    FieldId = imageField.ID.Guid,
                    ItemId = imageField.Item.ID.Guid,
                    Type = "edit-field",
                    User = editUser,
                    MainItem = new ItemDescriptor(mainItem),
                    Value = fieldValue,
                    ToolCallId = context.CurrentToolCall?.ToolCallId
                };

                await _editService.Execute(editFieldOperation, context.Session);
                return null;
            }
            finally
            {
                _editService.ReleaseFieldLocks(agentId);
            }
        }
        
        /// <summary>
        /// Reads the whole media stream into a byte array. It returns null when there is no media,
        /// no stream, or any exception, including a failed conversion to a media item. Callers
        /// treat null as "no image" rather than as an error.
        /// </summary>
        private byte[] GetImageDataFromMediaItem(Item mediaItem)
        {
            try
            {
                var media = MediaManager.GetMedia((MediaItem)mediaItem);
                if (media == null) return null;

                using (var stream = media.GetStream())
                {
                    if (stream == null) return null;
                    
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<EditImageFunction>("Error extracting image data from media item", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Returns the new media item's ID and the cost of the edit. It returns (null, 0) when the
        /// client gives no image data or any step throws. Status messages are streamed only when
        /// the context has a callback.
        /// </summary>
        private async Task<(string mediaItemId, decimal cost)> EditImageAndCreateMediaItem(ImageBaseClient imageClient, List<byte[]> sourceImagesData, string prompt, string size, string moderation, Item targetFolder, string userName, AgentFunctionCallContext context)
        {
            try
            {
                // Stream status update about image editing start
                if (context?.StreamMessageCallback != null)
                {
                    await context.StreamMessageCallback(new AgentStreamMessage
                    {
                        Type = AgentStreamMessageType.StatusUpdate,
                        Data = new AgentStatusUpdate
                        {
                            Status = AgentExecutionStatus.Running,
                            Message = "Generating new image with AI...",
                            Timestamp = DateTime.UtcNow
                        }
                    });
                }
                
                // Every collected source image is sent together with the prompt in a single call.
                // The remaining literal arguments are passed through unchanged.
                var editedImageResult = await imageClient.EditImageData(
                    sourceImagesData, 
                    prompt,
                    null,
                    size,
                    1, 
                    TraceLog,
                    85,
                    moderation);
                
                // A null result or missing image data skips media creation and cost recording and
                // falls through to the (null, 0) return.
                if (editedImageResult != null && editedImageResult.ImageData != null)
                {
                    // Stream status update about media item creation
                    if (context?.StreamMessageCallback != null)
                    {
                        await context.StreamMessageCallback(new AgentStreamMessage
                        {
                            Type = AgentStreamMessageType.StatusUpdate,
                            Data = new AgentStatusUpdate
                            {
                                Status = AgentExecutionStatus.Running,
                                Message = "Creating media item for new image...",
                                Timestamp = DateTime.UtcNow
                            }
                        });
                    }
                    
                    // The media item is created in the folder chosen by ExecuteAsync. An exception
                    // here is caught by the outer handler, so no cost is recorded for that call.
                    var editedMediaItem = ImageGenerator.CreateMediaItem(editedImageResult.ImageData, prompt, targetFolder);
                    TraceLog.Info<EditImageFunction>($"Created edited image media item: {editedMediaItem.ID}");
                    
                    // Add cost to user quota
                    try
                    {
                        // Recording the cost is best effort. A failure is logged as a warning and
                        // the ID and cost are still returned.
                        await _quotaService.AddImageCostAsync(userName, editedImageResult.Cost);
                        TraceLog.Info<EditImageFunction>($"Recorded image editing cost: {editedImageResult.Cost} USD for user {userName}");
                    }
                    catch (Exception quotaEx)
                    {
                        TraceLog.Warn<EditImageFunction>($"Failed to record image cost: {quotaEx.Message}");
                        // Continue execution - quota failure shouldn't stop image generation
                    }
                    
                    return (editedMediaItem.ID.ToString(), editedImageResult.Cost);
                }
            }
            catch (Exception ex)
            {
                TraceLog.Error<EditImageFunction>("Error in image editing task", ex);
            }
            // Reached after a caught exception or when there was no image data. The 0 cost means a
            // failed edit adds nothing to ImageCost.
            return (null, 0);
        }

        
        /// <summary>
        /// JSON binding target for the tool arguments. The property names match the parameter
        /// schema built in GetParametersAsync, plus quality, size and moderation from the shared
        /// image parameters.
        /// </summary>
        public class EditImageFunctionArgs
        {
            [JsonProperty("itemId")]
            public string ItemId { get; set; }
            
            [JsonProperty("componentId")]
            public string ComponentId { get; set; }
            
            [JsonProperty("field")]
            public string Field { get; set; }
            
            [JsonProperty("documentIds")]
            public List<string> DocumentIds { get; set; }
            
            [JsonProperty("mediaItemIds")]
            public List<string> MediaItemIds { get; set; }
            
            [JsonProperty("prompt")]
            public string Prompt { get; set; }
            /// <summary>
            /// Required. ExecuteAsync rejects blank values before parsing.
            /// </summary>
            [JsonProperty("language")]
            public string Language { get; set; }
            /// <summary>
            /// Nullable, so a missing version can be told apart from 0. Both mean the latest
            /// version.
            /// </summary>
            [JsonProperty("version")]
            public int? Version { get; set; }
            
            [JsonProperty("quality")]
            public string Quality { get; set; }
            
            /// <summary>
            /// Passed straight to the image client. It falls back to "1024x1024" when empty.
            /// </summary>
            [JsonProperty("size")]
            public string Size { get; set; }
            
            /// <summary>
            /// Falls back to "auto" when empty.
            /// </summary>
            [JsonProperty("moderation")]
            public string Moderation { get; set; }
        }
    }
}
