/*
 * Implements the "generate-image" agent tool. It publishes a JSON parameter schema, checks the
 * model's arguments, and resolves a media place and an image model. It then calls an image client,
 * records the cost and uploads the bytes as a new JPEG medium. ExecuteAsync reports problems
 * through ToolCallResult.Error instead of throwing, and it catches exceptions raised during
 * generation and upload. When no folder is given, the place lookup falls back to DefaultFolder,
 * which tries the tool's configured folder and then the default agent profile's "Default Media
 * Folder" field.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

public class GenerateImageFunction : BaseImageGenerationFunction
{
    public static readonly Guid GenerateImageToolTemplateId = Guid.Parse("9a1b2c3d-4e5f-6a7b-8c9d-0e1f2a3b4c5d");

    private readonly IxrovikSettings _ixrovikSettings;
    /// <summary>
    /// Optional. When it is null, the profile fallback in DefaultFolder cannot run and yields no
    /// folder.
    /// </summary>
    private readonly IAgentProfileStore? _agentProfileStore;
    private readonly ImageGenerationWorker _imageGenerationWorker;
    private readonly QuotaService _quotaService;
    private readonly EditService _editService;

    public GenerateImageFunction(
        ITraceLog traceLog,
        IxrovikSettings ixrovikSettings,
        ImageGenerationWorker imageGenerationWorker,
        QuotaService quotaService,
        EditService editService,
        IAgentProfileStore? agentProfileStore = null)
        : base(traceLog)
    {
        _ixrovikSettings = ixrovikSettings;
        _agentProfileStore = agentProfileStore;
        _imageGenerationWorker = imageGenerationWorker;
        _quotaService = quotaService;
        _editService = editService;
    }

    public override string FunctionName => "generate-image";

    public override string Description =>
        "Generate a new image with AI from a text prompt and save it as a new medium of the given content store. " +
        "The result names the new medium and the value an image field takes to show it (set it with edit-fields).";

    public override Guid ToolTemplateId => GenerateImageToolTemplateId;

    public override IReadOnlyList<string> GetRequiredFieldNames() => new[] { "Model" };

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var properties = new Dictionary<string, GptFunctionParameter>
        {
            ["store"] = new()
            {
                type = "string",
                description = "Required. Exact content store identity the new medium is made in, as get-items reports it."
            },
            ["targetFolderId"] = new()
            {
                type = "string",
                description = "Optional, and only for a store that keeps its media in folders: the id of the media folder to create the image in. Omitted there, the tool's configured default folder is used. A store that keeps its media without folders takes none."
            },
            ["prompt"] = new() { type = "string", description = "Description of the image to generate" },
            ["language"] = new()
            {
                type = "string",
                description = "Required. Language for accessing items (e.g. 'en')."
            }
        };

        // The base class appends its shared image-generation parameters from the tool config. The
        // required list below names only store, prompt and language, so the appended parameters
        // are not in it.
        AddImageGenerationParameters(properties, context.ToolItem);

        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = properties,
            required = new List<string>
            {
                "store",
                "prompt",
                "language"
            }
        });
    }

    /// <summary>
    /// The method never awaits anything. If the arguments fail to parse, the display name is left
    /// as it was.
    /// </summary>
    public override async Task SetToolCallDescriptionAsync(
        ExtendedToolCall extendedToolCall,
        bool isComplete,
        FunctionCallContext context)
    {
        var func = ParseFunctionArgs<GenerateImageFunctionArgs>(extendedToolCall.Function.Arguments);
        if (func == null)
        {
            return;
        }

        extendedToolCall.DisplayName = $"Generate image: '{func.Prompt}'";
    }

    public override async Task<ToolCallResult?> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User? user = null)
    {
        // Calls still streaming in are ignored, so nothing runs and no cost is incurred until the
        // arguments are complete.
        if (!isComplete)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(args))
        {
            return null;
        }

        GenerateImageFunctionArgs? functionArgs = ParseFunctionArgs<GenerateImageFunctionArgs>(args);

        if (functionArgs == null)
        {
            return new ToolCallResult { Error = "Invalid arguments" };
        }

        if (string.IsNullOrEmpty(functionArgs.Prompt))
        {
            return new ToolCallResult { Error = "Prompt is required for image generation" };
        }

        if (string.IsNullOrWhiteSpace(functionArgs.Language))
        {
            return new ToolCallResult { Error = "language is required" };
        }

        AgentToolConfig? config = context.ToolItem;

        // When the place is null, ResolvePlace has set error through its out parameter, and that
        // message is returned to the model.
        AgentMediaPlace? place = ResolvePlace(functionArgs, context, out string? error);
        if (place == null)
        {
            return new ToolCallResult { Error = error! };
        }

        // Permission is checked before any model lookup or generation, so a refused call costs
        // nothing.
        if (!place.MayCreate())
        {
            return new ToolCallResult { Error = "You do not have permission to create media items in the target folder." };
        }

        AiImageModel? model = null;
        // The resolver is used only when the tool config carries a non-empty model id and an
        // IAiModelResolver is registered. Otherwise, or when the resolver finds no model, the
        // settings default is used.
        if (config != null && config.ModelId != null && config.ModelId.Value != Guid.Empty)
        {
            model = ServiceLocator.ServiceProvider?.GetService(typeof(IAiModelResolver)) is IAiModelResolver resolver
                ? resolver.GetImageModel(config.ModelId.Value)
                : null;
        }

        model ??= _ixrovikSettings.GetDefaultImageModel();

        if (model == null)
        {
            return new ToolCallResult
            {
                Error = "AI model not found. Check tool configuration or settings default!"
            };
        }

        // Only folder-based stores reach this step. The base helper may replace the folder using
        // the tool config and user, and the result is wrapped again as a folder place.
        if (place.FolderTarget != null)
        {
            MediaFolderTarget? target = place.FolderTarget;
            target = await GetTargetFolderWithUserFolderAsync(config!, target!, user);
            place = AgentMediaPlace.InFolder(target);
        }

        // Empty or missing options take defaults: quality goes through NormalizeImageQuality with
        // "medium" as the fallback, size becomes "1024x1024" and moderation becomes "auto".
        string quality = NormalizeImageQuality(functionArgs.Quality, "medium");
        string size = !string.IsNullOrEmpty(functionArgs.Size) ? functionArgs.Size : "1024x1024";
        string moderation = !string.IsNullOrEmpty(functionArgs.Moderation) ? functionArgs.Moderation : "auto";

        ImageBaseClient? client = ImageBaseClient.Create(model, TraceLog);
        if (client == null)
        {
            return new ToolCallResult { Error = $"Could not create image client from model {model.Name}" };
        }

        try
        {
            // CancellationToken.None means generation cannot be cancelled from here once it has
            // started.
            ImageGenerationResult? imageResult = await client.GetImageDataStreaming(
                functionArgs.Prompt,
                quality,
                null,
                TraceLog,
                CancellationToken.None,
                85L,
                size,
                moderation);

            // Missing data is thrown rather than returned so that the catch below turns it into an
            // error result carrying this message.
            if (imageResult == null || imageResult.ImageData == null)
            {
                throw new Exception("Image generation returned no data");
            }

            // The cost is recorded before the upload, so a failed upload still counts against the
            // quota. The user name comes from the explicit user if there is one, otherwise from
            // the session's user.
            await RecordCostAsync(user?.Name ?? context.Session?.User?.Name, imageResult.Cost);

            // The worker derives a title from the prompt. The title becomes the medium's name, and
            // the title plus ".jpg" becomes its file name, with an image/jpeg content type.
            string title = await _imageGenerationWorker.DescriptiveFilenameAsync(functionArgs.Prompt);
            AgentMediaUploads.Made made = await AgentMediaUploads.UploadAsync(
                _editService, context, user, callId, place, title, $"{title}.jpg", "image/jpeg",
                imageResult.ImageData, generated: true);

            TraceLog.Info<GenerateImageFunction>($"Created generated image medium: {made.BracedId} in {made.StoreId}");

            // The success text names the new medium's braced id, the upload's suffix is appended,
            // and the cost is passed back alongside.
            return new ToolCallResult
            {
                Message = GeneratedMediaToolResult.Format(
                    "Image generated successfully.",
                    made.BracedId) + AgentMediaUploads.ResultSuffix(made),
                ImageCost = imageResult.Cost
            };
        }
        catch (Exception ex)
        {
            // This catch covers client generation, naming and upload. Cost recording has its own
            // catch and does not reach here.
            TraceLog.Error<GenerateImageFunction>("Error in image generation task", ex);
            return new ToolCallResult { Error = ex.Message };
        }
    }

    /// <summary>
    /// Delegates to AgentMediaPlace.Resolve, passing "targetFolderId" as the argument's name. The
    /// lambda lets Resolve ask DefaultFolder for a store's default folder using this call's tool
    /// config and language.
    /// </summary>
    internal AgentMediaPlace? ResolvePlace(GenerateImageFunctionArgs args, AgentFunctionCallContext context, out string? error) =>
        AgentMediaPlace.Resolve(
            args.Store, args.TargetFolderId, "targetFolderId", args.Language,
            storeId => DefaultFolder(storeId, context.ToolItem, args.Language, context),
            out error);

    /// <summary>
    /// A failure to record cost is only logged as a warning, so the generated image is still saved
    /// and returned.
    /// </summary>
    private async Task RecordCostAsync(string? userName, decimal cost)
    {
        try
        {
            // Adds the cost for a count of one image to the user's quota.
            await _quotaService.AddImageCostAsync(userName, cost, 1);
            TraceLog.Info<GenerateImageFunction>($"Recorded image generation cost: {cost} USD for user {userName}");
        }
        catch (Exception ex)
        {
            TraceLog.Warn<GenerateImageFunction>("Failed to record image cost: " + ex.Message);
        }
    }

    private AgentItemRow? DefaultFolder(
        string store,
        AgentToolConfig? tool,
        string language,
        AgentFunctionCallContext context)
    {
        // The tool's configured folder wins, but only when it is non-empty and Describe finds it
        // in the requested store.
        if (tool?.DefaultMediaFolderId is Guid toolFolder && toolFolder != Guid.Empty &&
            ContractAgentReads.Describe(store, toolFolder, language) is { } configured)
        {
            TraceLog.Info<GenerateImageFunction>($"Using default media folder from tool configuration: {ContentIdFormat.Braced(configured.Id)}");
            return configured;
        }

        AgentItemRow? sessionItem = null;
        // The first item in the agent's context is looked up only to borrow its Locale for the
        // profile-folder lookup below.
        string? id = context.Agent?.Context?.Items?.FirstOrDefault()?.Id;
        if (MediaFunctionSupport.TryParseItemId(id, out var sessionItemId))
        {
            sessionItem = ContractAgentReads.Describe(store, sessionItemId, language);
        }

        Guid? profileId = _ixrovikSettings.GetDefaultAgentProfileId();
        // A null result follows when there is no default profile id, no profile store, no profile,
        // or a field value that is not a Guid.
        if (!Guid.TryParse(profileId.HasValue ? _agentProfileStore?.Get(new SettingsId(profileId.Value))?.GetField("Default Media Folder") : null, out var profileFolder))
        {
            return null;
        }

        // The folder is described in the session item's locale when that item was found, otherwise
        // in the requested language.
        return ContractAgentReads.Describe(store, profileFolder, sessionItem?.Locale ?? language);
    }

    /// <summary>
    /// The JSON property names match the schema keys. Prompt defaults to empty, so a missing prompt
    /// is caught by the prompt check in ExecuteAsync.
    /// </summary>
    public class GenerateImageFunctionArgs
    {
        [JsonProperty("store")]
        public string? Store { get; set; }

        [JsonProperty("targetFolderId")]
        public string? TargetFolderId { get; set; }

        [JsonProperty("prompt")]
        public string Prompt { get; set; } = string.Empty;

        [JsonProperty("language")]
        public string? Language { get; set; }

        [JsonProperty("quality")]
        public string? Quality { get; set; }

        [JsonProperty("size")]
        public string? Size { get; set; }

        [JsonProperty("moderation")]
        public string? Moderation { get; set; }
    }
}
