/*
 * Exposes an AI tool call that turns a text prompt into an image and stores it as a media item.
 * GetParametersAsync describes the argument schema to the model, and ExecuteAsync parses the JSON
 * arguments the model sends back. ExecuteAsync then resolves an image model and a target folder
 * through a chain of fallbacks, all read from the "master" database. It hands off to
 * GenerateImageAndCreateMediaItem, which streams the image, creates the media item and records its
 * cost. Validation problems and generation exceptions are returned as ToolCallResult.Error rather
 * than thrown, so the agent always gets an answer it can relay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Utils;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Newtonsoft.Json;

namespace Ixrovik.Ai.Functions
{
    public class GenerateImageFunction : BaseImageGenerationFunction
    {
        /// <summary>
        /// Template ID that ToolTemplateId reports, linking tool items of this template to this
        /// function.
        /// </summary>
        public static readonly ID GenerateImageToolTemplateId = ID.Parse("{9a1b2c3d-4e5f-6a7b-8c9d-0e1f2a3b4c5d}");

        private readonly IxrovikSettings _ixrovikSettings;
        private readonly ImageGenerationWorker _imageGenerationWorker;
        private readonly QuotaService _quotaService;

        public GenerateImageFunction(
            ITraceLog traceLog,
            IxrovikSettings ixrovikSettings,
            ImageGenerationWorker imageGenerationWorker,
            QuotaService quotaService)
            : base(traceLog)
        {
            _ixrovikSettings = ixrovikSettings;
            _imageGenerationWorker = imageGenerationWorker;
            _quotaService = quotaService;
        }

        public override string FunctionName => "generate-image";
        public override string Description => "Generate a new image using AI from a text prompt and create it as a media item in a specified folder.";

        public override ID ToolTemplateId => GenerateImageToolTemplateId;

        /// <summary>
        /// "Model" is the only required field name, and GetDefaultConfiguration supplies a default
        /// for exactly that key.
        /// </summary>
        public override IReadOnlyList<string> GetRequiredFieldNames() => new[] { "Model" };

        /// <summary>
        /// Returns an empty dictionary when the settings root is null or has no "Ai Models" child.
        /// Otherwise it takes the first descendant whose template name is "Ai Image Model" and
        /// stores its ID string under "Model".
        /// </summary>
        public override Dictionary<string, string> GetDefaultConfiguration(Item settingsRoot)
        {
            var defaults = new Dictionary<string, string>();

            if (settingsRoot == null) return defaults;

            var modelsContainer = settingsRoot.Children["Ai Models"];
            if (modelsContainer != null)
            {
                var firstImageModel = modelsContainer.Axes.GetDescendants()
                    .FirstOrDefault(i => i.TemplateName == "Ai Image Model");

                if (firstImageModel != null)
                {
                    defaults["Model"] = firstImageModel.ID.ToString();
                }
            }

            return defaults;
        }

        /// <summary>
        /// Target of ParseFunctionArgs; each JsonProperty name matches a schema key. Quality, size
        /// and moderation are optional and get defaults in ExecuteAsync.
        /// </summary>
        public class GenerateImageFunctionArgs
        {
            [JsonProperty("targetFolderId")]
            public string TargetFolderId { get; set; }

            [JsonProperty("prompt")]
            public string Prompt { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("quality")]
            public string Quality { get; set; }

            [JsonProperty("size")]
            public string Size { get; set; }

            [JsonProperty("moderation")]
            public string Moderation { get; set; }
        }

        /// <summary>
        /// Only prompt and language are marked required; targetFolderId is optional because
        /// ExecuteAsync can fall back to configured folders.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var properties = new Dictionary<string, GptFunctionParameter>
            {
                ["targetFolderId"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional: The id of the media folder where the image should be created. If omitted, uses the tool's configured default folder, or falls back to the default AI media folder."
                },
                ["prompt"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Description of the image to generate"
                },
                ["language"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Required. Language for accessing items (e.g. 'en')."
                }
            };

            // The base class appends further image-generation properties, passing the tool item so
            // they can depend on its configuration.
            AddImageGenerationParameters(properties, context.ToolItem);

            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = properties,
                required = new List<string> { "prompt", "language" }
            });
        }

        /// <summary>
        /// Sets the label shown for the call from the prompt; if the arguments do not parse, the
        /// display name is left unchanged.
        /// </summary>
        public override async Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            var generateImageArgs = ParseFunctionArgs<GenerateImageFunctionArgs>(extendedToolCall.Function.Arguments);
            if (generateImageArgs == null) return;

            extendedToolCall.DisplayName = "Generate image: '" + generateImageArgs.Prompt + "'";
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // An incomplete call or blank arguments yields null, meaning no result yet. Every
            // later failure returns an Error result instead.
            if (!isComplete) return null;
            if (string.IsNullOrWhiteSpace(args)) return null;

            var generateImageArgs = ParseFunctionArgs<GenerateImageFunctionArgs>(args);

            if (generateImageArgs == null) return new ToolCallResult { Error = "Invalid arguments" };

            if (string.IsNullOrEmpty(generateImageArgs.Prompt))
                return isComplete ? new ToolCallResult { Error = "Prompt is required for image generation" } : null;

            if (string.IsNullOrWhiteSpace(generateImageArgs.Language)) return new ToolCallResult { Error = "language is required" };

            // Model resolution order: the tool item's own "Model" reference, loaded in the tool
            // item's language, then the settings default further below.
            Item modelItem = null;
            var toolItem = context.ToolItem;
            if (toolItem != null)
            {
                var overrideModelId = toolItem.GetReferenceTargetId("Model");
                if (overrideModelId != null)
                {
                    modelItem = toolItem.Database.GetItem(overrideModelId, toolItem.Language);
                }
            }

            if (modelItem == null)
            {
                // The settings default is looked up relative to a context item. That item is the
                // first page in the agent context, loaded in the tool's language or "en" when
                // there is no tool item.
                var settingsContextItem = (Item)null;
                var settingsDb = Factory.GetDatabase("master");
                
                if (context.Agent != null)
                {
                    var agentContext = context.Agent.Context;
                    if (agentContext?.Items != null && agentContext.Items.Any())
                    {
                        var firstPage = agentContext.Items.First();
                        if (ID.TryParse(firstPage.Id, out var pageId))
                        {
                            var settingsLang = toolItem?.Language ?? Language.Parse("en");
                            settingsContextItem = settingsDb.GetItem(pageId, settingsLang);
                        }
                    }
                }

                // With no usable context page, the tool item is used, or the database root when
                // there is no tool item either.
                if (settingsContextItem == null) settingsContextItem = toolItem ?? settingsDb.GetRootItem();
                modelItem = _ixrovikSettings.GetDefaultImageModelItem(settingsContextItem);
            }

            if (modelItem == null)
            {
                return new ToolCallResult { Error = "AI model not found. Check tool configuration or settings default!" };
            }

            var database = Factory.GetDatabase("master");
            // The requested language is used for every folder lookup below, not for the model
            // lookup.
            var lang = Language.Parse(generateImageArgs.Language);

            Item targetFolder = null;
            Item contextItem = null;

            // An explicit folder ID that fails to parse or to load ends the call with an error
            // instead of falling back to a default folder.
            if (!string.IsNullOrEmpty(generateImageArgs.TargetFolderId))
            {
                if (!ID.TryParse(generateImageArgs.TargetFolderId, out var folderId))
                {
                    return new ToolCallResult { Error = "Invalid target folder ID" };
                }

                targetFolder = database.GetItem(folderId, lang);
                if (targetFolder == null)
                {
                    return new ToolCallResult { Error = "Target folder not found" };
                }
            }

            // Second choice is the tool item's "Default Media Folder" reference, used only when no
            // explicit folder was given.
            var defaultFolderId = toolItem.GetReferenceTargetId("Default Media Folder");
            if (targetFolder == null && defaultFolderId != null)
            {
                targetFolder = database.GetItem(defaultFolderId, lang);
                if (targetFolder != null)
                {
                    TraceLog.Info<GenerateImageFunction>($"Using default media folder from tool item: {targetFolder.ID}");
                }
            }

            // Last choice is the default AI media folder from settings. It is resolved against the
            // first agent-context page in the requested language, or against the database root.
            if (targetFolder == null)
            {
                if (context.Agent != null)
                {
                    var agentContext = context.Agent.Context;
                    if (agentContext?.Items != null && agentContext.Items.Any())
                    {
                        var firstPage = agentContext.Items.First();
                        if (ID.TryParse(firstPage.Id, out var pageId))
                        {
                            contextItem = database.GetItem(pageId, lang);
                        }
                    }
                }

                if (contextItem == null)
                {
                    contextItem = database.GetRootItem();
                }

                targetFolder = _ixrovikSettings.GetDefaultAiMediaFolder(contextItem);
            }

            if (targetFolder == null)
            {
                return new ToolCallResult { Error = "Could not determine target folder for image generation" };
            }

            // The resolved folder is passed through the base class together with the tool item and
            // user, and the returned item becomes the folder actually written to.
            targetFolder = GetTargetFolderWithUserFolder(toolItem, targetFolder, user);

            // Defaults apply when the model omits a value: quality is normalized with "medium" as
            // the fallback, size becomes "1024x1024" and moderation becomes "auto".
            var quality = NormalizeImageQuality(generateImageArgs.Quality, "medium");
            var size = !string.IsNullOrEmpty(generateImageArgs.Size) ? generateImageArgs.Size : "1024x1024";
            var moderation = !string.IsNullOrEmpty(generateImageArgs.Moderation) ? generateImageArgs.Moderation : "auto";

            // The client is built from the model item; a null client is reported with the model
            // item's URI so the misconfigured item can be found.
            var imageClient = ImageBaseClient.Create(modelItem, TraceLog);
            if (imageClient == null)
            {
                return new ToolCallResult { Error = "Could not create image client from model item " + modelItem.Uri };
            }

            // Any exception from generation or media creation is logged and its message returned.
            // On success the message carries the new media item ID and the cost is passed back in
            // ImageCost.
            try
            {
                var (mediaItemId, imageCost) = await GenerateImageAndCreateMediaItem(imageClient, generateImageArgs.Prompt, quality, size, moderation, targetFolder, user.Name, context);
                return new ToolCallResult { Message = $"Image generated successfully. Media item ID: {mediaItemId}", ImageCost = imageCost };
            }
            catch (Exception ex)
            {
                TraceLog.Error<GenerateImageFunction>("Error in image generation task", ex);
                return new ToolCallResult { Error = ex.Message };
            }
        }

        /// <summary>
        /// Streams the image, throws when no result or no image bytes come back, and gives the
        /// bytes, prompt and folder to the worker to create the media item. It returns the new
        /// item's ID together with the cost reported by the image client.
        /// </summary>
        private async Task<(string MediaItemId, decimal Cost)> GenerateImageAndCreateMediaItem(
            ImageBaseClient imageClient,
            string prompt,
            string quality,
            string size,
            string moderation,
            Item targetFolder,
            string userName,
            AgentFunctionCallContext context)
        {
            var imageResult = await imageClient.GetImageDataStreaming(prompt, quality: quality, traceLog: TraceLog, size: size, moderation: moderation);

            if (imageResult == null || imageResult.ImageData == null)
            {
                throw new Exception("Image generation returned no data");
            }

            var mediaItem = await _imageGenerationWorker.CreateMediaItemWithAIFilenameStatic(
                imageResult.ImageData,
                prompt,
                targetFolder);

            TraceLog.Info<GenerateImageFunction>($"Created generated image media item: {mediaItem.ID}");

            // Cost recording is isolated so that a quota failure is only logged as a warning. The
            // media item already exists and is still reported as created, with its cost returned.
            try
            {
                // Records the client-reported cost for this user against a count of one image.
                await _quotaService.AddImageCostAsync(userName, imageResult.Cost, 1);
                TraceLog.Info<GenerateImageFunction>($"Recorded image generation cost: {imageResult.Cost} USD for user {userName}");
            }
            catch (Exception ex)
            {
                TraceLog.Warn<GenerateImageFunction>($"Failed to record image cost: {ex.Message}");
            }

            return (mediaItem.ID.ToString(), imageResult.Cost);
        }
    }
}
