/*
 * Defines the JSON shapes exchanged with the client for a screenshot capture, plus the agent tool
 * that drives it. ExecuteAsync checks the arguments through CaptureToolArgumentsContract and
 * normalizes the scope to one of six values. For headless MCP calls it refuses the editor-ui and
 * selection scopes. Otherwise it sends CapturePageScreenshotParameters through RequestDialogAsync
 * and reads back a CapturePageScreenshotResult. On success it may store the image as a comment
 * image. It then returns a message, a JSON summary that drops null fields and leaves out the image
 * data, and model content with a text part followed by the image itself. A null reply yields
 * status "cancelled" with the requested scope, and failures produce errors the same way the DOM
 * capture does.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Payload for the client dialog. Scope is already normalized by ExecuteAsync; component IDs and
/// padding are passed on unchanged.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotParameters
{
    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("fromComponentId")]
    public string? FromComponentId { get; set; }

    [JsonProperty("toComponentId")]
    public string? ToComponentId { get; set; }

    [JsonProperty("padding")]
    public int? Padding { get; set; }

    [JsonProperty("viewportWidth")]
    public int? ViewportWidth { get; set; }

    [JsonProperty("viewportHeight")]
    public int? ViewportHeight { get; set; }

    [JsonProperty("targetContext")]
    public CapturePageTargetContext? TargetContext { get; set; }
}

/// <summary>
/// DataUrl carries the inline image. HasInlineImage requires it to be non-blank, and
/// BuildModelContent sends it to the model as is.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotImage
{
    [JsonProperty("dataUrl")]
    public string? DataUrl { get; set; }

    [JsonProperty("fileName")]
    public string? FileName { get; set; }

    [JsonProperty("contentType")]
    public string? ContentType { get; set; }

    [JsonProperty("fileSize")]
    public long? FileSize { get; set; }
}

/// <summary>
/// Captured area as reported by the client. The same object goes into the JSON summary and the
/// model text.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotBounds
{
    [JsonProperty("x")]
    public int X { get; set; }

    [JsonProperty("y")]
    public int Y { get; set; }

    [JsonProperty("width")]
    public int Width { get; set; }

    [JsonProperty("height")]
    public int Height { get; set; }
}

/// <summary>
/// Dialog reply. Success with a blank DataUrl still counts as a failure, and the error-related
/// fields feed BuildFailureMessage.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotResult
{
    [JsonProperty("success")]
    public bool Success { get; set; }

    [JsonProperty("scope")]
    public string? Scope { get; set; }

    [JsonProperty("image")]
    public CapturePageScreenshotImage? Image { get; set; }

    [JsonProperty("bounds")]
    public CapturePageScreenshotBounds? Bounds { get; set; }

    [JsonProperty("imageWidth")]
    public int? ImageWidth { get; set; }

    [JsonProperty("imageHeight")]
    public int? ImageHeight { get; set; }

    [JsonProperty("error")]
    public string? Error { get; set; }

    [JsonProperty("errorCode")]
    public string? ErrorCode { get; set; }

    [JsonProperty("requiredContext")]
    public CapturePageTargetContext? RequiredContext { get; set; }

    [JsonProperty("currentContext")]
    public CapturePageTargetContext? CurrentContext { get; set; }

    [JsonProperty("recommendedAction")]
    public string? RecommendedAction { get; set; }
}

/// <summary>
/// Metadata-only copy of the image without the data URL. Null fields are left out of the JSON.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotToolImageSummary
{
    [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
    public string? FileName { get; set; }

    [JsonProperty("contentType", NullValueHandling = NullValueHandling.Ignore)]
    public string? ContentType { get; set; }

    [JsonProperty("fileSize", NullValueHandling = NullValueHandling.Ignore)]
    public long? FileSize { get; set; }
}

/// <summary>
/// Null fields are skipped, so a cancelled result serializes only status and scope, e.g.
/// {"status":"cancelled","scope":"viewport"}.
/// </summary>
[PreserveNames]
public class CapturePageScreenshotToolResult
{
    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("scope", NullValueHandling = NullValueHandling.Ignore)]
    public string? Scope { get; set; }

    [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
    public CapturePageScreenshotToolImageSummary? Image { get; set; }

    [JsonProperty("bounds", NullValueHandling = NullValueHandling.Ignore)]
    public CapturePageScreenshotBounds? Bounds { get; set; }

    [JsonProperty("imageWidth", NullValueHandling = NullValueHandling.Ignore)]
    public int? ImageWidth { get; set; }

    [JsonProperty("imageHeight", NullValueHandling = NullValueHandling.Ignore)]
    public int? ImageHeight { get; set; }

    [JsonProperty("commentImageId", NullValueHandling = NullValueHandling.Ignore)]
    public Guid? CommentImageId { get; set; }

    [JsonProperty("commentImageMarkdown", NullValueHandling = NullValueHandling.Ignore)]
    public string? CommentImageMarkdown { get; set; }
}

public class CapturePageScreenshotFunction : AgentDialogFunction
{
    /// <summary>
    /// Optional dependency, defaulting to null in the constructor. It is handed to
    /// CommentImageCaptureHelper.TryStoreAsync as is.
    /// </summary>
    private readonly CommentImagesStore? _commentImagesStore;
    /// <summary>
    /// Kept for the comment-image helper, which takes the trace log directly; the base class
    /// receives it too.
    /// </summary>
    private readonly ITraceLog _traceLog;

    public CapturePageScreenshotFunction(ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService, CommentImagesStore? commentImagesStore = null)
        : base(traceLog, agentRepository, taskService)
    {
        _commentImagesStore = commentImagesStore;
        _traceLog = traceLog;
    }

    public override string FunctionName => "capture-page-screenshot";

    public override string Description => "Capture a screenshot and return it in the tool result for visual analysis. Supports the visible page viewport, the full Ixrovik UI, selected components, a single component, a component range, or the full page.";

    public override string DefaultFolderName => "Images";

    /// <summary>
    /// Schema shown to the model. The scope enum lists the same six values NormalizeScope accepts,
    /// and the same five keys are required as for the DOM capture.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["coordinateVersion"] = new()
                {
                    type = "integer",
                    description = "Required. Capture coordinate schema version; use 1."
                },
                ["store"] = new()
                {
                    type = "string",
                    description = "Required. Exact content store identity of the page to capture."
                },
                ["title"] = new()
                {
                    type = "string",
                    description = "Optional title for the capture request."
                },
                ["description"] = new()
                {
                    type = "string",
                    description = "Optional user-facing description or instructions for the screenshot request."
                },
                ["scope"] = new()
                {
                    type = "string",
                    description = "What area to capture. Use 'viewport' for the visible page area, 'editor-ui' for the visible Ixrovik UI including panels and the page frame, 'selection' for all selected components, 'component' for a single component, 'component-range' for the area spanning two components, or 'page' for the full page.",
                    Enum = new List<string> { "viewport", "editor-ui", "selection", "component", "component-range", "page" }
                },
                ["fromComponentId"] = new()
                {
                    type = "string",
                    description = "Optional component ID that marks the start of the capture area. If only this is provided, the screenshot is cropped to that component."
                },
                ["toComponentId"] = new()
                {
                    type = "string",
                    description = "Optional component ID that marks the end of the capture area. When both fromComponentId and toComponentId are provided, the screenshot is cropped to the combined area."
                },
                ["padding"] = new()
                {
                    type = "integer",
                    description = "Optional padding in pixels to include around the computed capture area."
                },
                ["viewportWidth"] = new()
                {
                    type = "integer",
                    description = "Optional render viewport width in CSS pixels. Only applies to background captures (when the page is rendered offscreen because no browser is attached); ignored when capturing a page already open in the editor. Defaults to 1280. Use a small width (e.g. 390) to capture a mobile layout."
                },
                ["viewportHeight"] = new()
                {
                    type = "integer",
                    description = "Optional render viewport height in CSS pixels for background captures. Defaults to 900. Full-page scope still captures the entire page height regardless of this value."
                },
                ["itemId"] = new()
                {
                    type = "string",
                    description = "Required. The item ID (GUID) of the page to capture."
                },
                ["language"] = new()
                {
                    type = "string",
                    description = "Required. The language to capture, e.g. 'en'."
                },
                ["version"] = new()
                {
                    type = "integer",
                    description = "Required. The item version to capture (use the page's current version; 0 for the latest)."
                }
            },
            required = new List<string> { "coordinateVersion", "store", "itemId", "language", "version" }
        });
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
    {
        // Partial or streaming calls get no result until the argument JSON is complete.
        if (!isComplete)
            return null;

        var parsedArgs = CaptureToolArgumentsContract.TryParseCapturePageScreenshot(args, out var dialogArgs, out var targetContext, out var contractErrorMessage);

        if (!parsedArgs)
        {
            return new ToolCallResult
            {
                Error = contractErrorMessage
            };
        }

        // Normalizing first means " Editor-UI " is still caught by the headless check below, and
        // any unknown value becomes "viewport".
        var scope = NormalizeScope(dialogArgs.Scope);

        // Checked before any dialog is requested, so a refused scope never reaches the client.
        var refusal = HeadlessScopeRefusal(context, scope);
        if (refusal != null)
        {
            return new ToolCallResult { Error = refusal };
        }

        var parameters = new CapturePageScreenshotParameters
        {
            Scope = scope,
            FromComponentId = dialogArgs.FromComponentId,
            ToComponentId = dialogArgs.ToComponentId,
            Padding = dialogArgs.Padding,
            ViewportWidth = dialogArgs.ViewportWidth,
            ViewportHeight = dialogArgs.ViewportHeight,
            TargetContext = targetContext
        };
        var title = string.IsNullOrWhiteSpace(dialogArgs.Title)
            ? "Capture page screenshot"
            : dialogArgs.Title;
        // Unlike the title, the description is always sent, with a fixed default when it is blank.
        var description = string.IsNullOrWhiteSpace(dialogArgs.Description)
            ? "Capture the requested area of the current page and return it in the tool result."
            : dialogArgs.Description;

        // No timeout argument is passed here, so whatever default RequestDialogAsync declares
        // applies.
        var result = await RequestDialogAsync<CapturePageScreenshotResult>(
            dialogType: "capture-page-screenshot",
            parameters: parameters,
            context: context,
            title: title,
            description: description
        );

        // Reports the normalized scope that was requested, since the reply is missing.
        if (result is null)
        {
            return new ToolCallResult
            {
                Message = "Screenshot capture was cancelled or did not complete.",
                Json = JsonConvert.SerializeObject(new CapturePageScreenshotToolResult
                {
                    Status = "cancelled",
                    Scope = scope
                })
            };
        }

        // Success requires both the Success flag and a non-blank data URL.
        if (!result.Success || !HasInlineImage(result))
        {
            return new ToolCallResult
            {
                Error = BuildFailureMessage(result, "Failed to capture the requested screenshot.")
            };
        }

        // When the MCP policy's IsRead(FunctionName) returns true, storing is skipped and
        // commentImage stays null. Otherwise the helper is given the store, the reply, the
        // context, the user and the trace log.
        var commentImage = context?.McpPolicy?.IsRead(FunctionName) == true
            ? null
            : await CommentImageCaptureHelper.TryStoreAsync(_commentImagesStore, result, context, user, _traceLog);

        // The requested scope is only a fallback; a scope in the reply takes precedence.
        var structuredResult = BuildStructuredResult(result, scope, commentImage);

        return new ToolCallResult
        {
            Message = BuildSuccessMessage(result, scope),
            Json = JsonConvert.SerializeObject(structuredResult),
            ModelContent = BuildModelContent(result, scope, commentImage)
        };
    }

    /// <summary>
    /// Refuses the scopes that capture an open editor tab rather than a page when the caller
    /// is headless (an MCP call). Returns null when the scope is allowed.
    /// </summary>
    internal static string? HeadlessScopeRefusal(AgentFunctionCallContext? context, string? scope)
    {
        // A missing context, or a policy without the Headless flag, allows every scope.
        if (context == null || !(context.McpPolicy?.Headless ?? false))
            return null;

        // Only these two scopes are refused; every other normalized scope returns null and
        // proceeds.
        return scope switch
        {
            "editor-ui" => "The 'editor-ui' scope captures an open Ixrovik editor tab, and this call has none (an MCP call). Capture the page, a component or the viewport instead.",
            "selection" => "The 'selection' scope captures a person's selection in an open editor tab, and this call has none (an MCP call). Name the components with fromComponentId/toComponentId instead.",
            _ => null
        };
    }

    internal static bool HasInlineImage(CapturePageScreenshotResult? result)
    {
        return !string.IsNullOrWhiteSpace(result?.Image?.DataUrl);
    }

    internal static string BuildSuccessMessage(CapturePageScreenshotResult result, string? fallbackScope)
    {
        // Order is the reply's scope, then the requested scope, then "viewport". Example: scope
        // "page" with no file name gives "page-screenshot-page.png".
        var scope = result?.Scope ?? fallbackScope ?? "viewport";
        var fileName = result?.Image?.FileName ?? $"page-screenshot-{scope}.png";
        return $"Captured a {GetScopeLabel(scope)} screenshot as '{fileName}'.";
    }

    /// <summary>
    /// Copies only metadata from the image. Bounds is the reply's own object, and the comment-image
    /// fields are set from whatever was stored.
    /// </summary>
    internal static CapturePageScreenshotToolResult BuildStructuredResult(CapturePageScreenshotResult result, string? fallbackScope, CommentImage? commentImage = null)
    {
        return new CapturePageScreenshotToolResult
        {
            Status = "success",
            Scope = result?.Scope ?? fallbackScope,
            Image = result?.Image is null
                ? null
                : new CapturePageScreenshotToolImageSummary
                {
                    FileName = result.Image.FileName,
                    ContentType = result.Image.ContentType,
                    FileSize = result.Image.FileSize
                },
            Bounds = result?.Bounds,
            ImageWidth = result?.ImageWidth,
            ImageHeight = result?.ImageHeight,
            CommentImageId = commentImage?.ImageId,
            CommentImageMarkdown = CommentImageCaptureHelper.BuildMarkdown(commentImage)
        };
    }

    /// <summary>
    /// Returns two parts, text then image. The null-forgiving operators on DataUrl rely on the
    /// HasInlineImage check above.
    /// </summary>
    internal static List<object>? BuildModelContent(CapturePageScreenshotResult result, string? fallbackScope, CommentImage? commentImage = null)
    {
        if (!HasInlineImage(result))
            return null;

        var scope = result.Scope ?? fallbackScope ?? "viewport";
        var fileName = result.Image?.FileName ?? $"page-screenshot-{scope}.png";
        var contentLines = new List<string>
        {
            $"Captured a {GetScopeLabel(scope)} screenshot named '{fileName}'. Use the attached image for visual analysis. Do not emit a media_item block for this screenshot. If you no longer need it, you may prune this tool call."
        };

        // The hint line is added only when the helper returns one for the stored comment image.
        var commentImageHint = CommentImageCaptureHelper.BuildModelHint(commentImage);
        if (commentImageHint != null)
            contentLines.Add(commentImageHint);

        // The size line needs both dimensions; if either is missing, it is left out.
        if (result.ImageWidth.HasValue && result.ImageHeight.HasValue)
        {
            contentLines.Add($"Image size: {result.ImageWidth.Value}x{result.ImageHeight.Value}px");
        }

        if (result.Bounds != null)
        {
            contentLines.Add($"Captured bounds: x={result.Bounds.X}, y={result.Bounds.Y}, width={result.Bounds.Width}, height={result.Bounds.Height}");
        }

        return new List<object>
        {
            new TextChatContent
            {
                Type = "text",
                Text = string.Join("\n", contentLines)
            },
            new ImageChatContent
            {
                Type = "image_url",
                ImageUrl = new ChatUrl
                {
                    Url = result.Image!.DataUrl!
                }
            }
        };
    }

    /// <summary>
    /// Example: "editor-ui" gives "Ixrovik UI" and "component-range" gives "component range". Any
    /// other non-blank scope is returned as given, untrimmed, and a blank scope gives "viewport".
    /// </summary>
    private static string GetScopeLabel(string? scope)
    {
        return (scope ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "editor-ui" => "Ixrovik UI",
            "component-range" => "component range",
            _ when !string.IsNullOrWhiteSpace(scope) => scope,
            _ => "viewport"
        };
    }

    private static string NormalizeScope(string? scope)
    {
        // Matching is case- and whitespace-insensitive, e.g. "PAGE " maps to "page". Null, empty
        // or unknown values fall back to "viewport" rather than failing.
        var normalized = (scope ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "viewport" => "viewport",
            "editor-ui" => "editor-ui",
            "selection" => "selection",
            "component" => "component",
            "component-range" => "component-range",
            "page" => "page",
            _ => "viewport"
        };
    }

    /// <summary>
    /// Null gives the fallback. Any error code, context or recommended action produces an
    /// actionable error, with the action derived from RequiredContext when none was sent. Otherwise
    /// the reply's non-blank Error is used.
    /// </summary>
    private static string BuildFailureMessage(CapturePageScreenshotResult? result, string fallbackMessage)
    {
        if (result is null)
        {
            return fallbackMessage;
        }

        if (!string.IsNullOrWhiteSpace(result.ErrorCode) ||
            result.RequiredContext != null ||
            result.CurrentContext != null ||
            !string.IsNullOrWhiteSpace(result.RecommendedAction))
        {
            return BrowserBoundCaptureSupport.BuildActionableError(
                result.ErrorCode,
                result.Error ?? fallbackMessage,
                result.RequiredContext,
                result.CurrentContext,
                string.IsNullOrWhiteSpace(result.RecommendedAction)
                    ? BrowserBoundCaptureSupport.BuildRecommendedAction(result.RequiredContext)
                    : result.RecommendedAction);
        }

        return !string.IsNullOrWhiteSpace(result.Error)
            ? result.Error
            : fallbackMessage;
    }

    /// <summary>Parameters for capturing a screenshot of the editor or page.</summary>
    [PreserveNames]
    public class CapturePageScreenshotArgs
    {
        /// <summary>
        /// Nullable properties let omitted keys deserialize to null. Scope stays a free string here
        /// and is validated only by NormalizeScope.
        /// </summary>
        [JsonProperty("coordinateVersion")]
        public int? CoordinateVersion { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("description")]
        public string? Description { get; set; }

        [JsonProperty("scope")]
        public string? Scope { get; set; }

        [JsonProperty("fromComponentId")]
        public string? FromComponentId { get; set; }

        [JsonProperty("toComponentId")]
        public string? ToComponentId { get; set; }

        [JsonProperty("padding")]
        public int? Padding { get; set; }

        [JsonProperty("viewportWidth")]
        public int? ViewportWidth { get; set; }

        [JsonProperty("viewportHeight")]
        public int? ViewportHeight { get; set; }

        [JsonProperty("store")]
        public string? Store { get; set; }

        [JsonProperty("itemId")]
        public string? ItemId { get; set; }

        [JsonProperty("language")]
        public string? Language { get; set; }

        /// <summary>
        /// Per the schema text, 0 asks for the latest version.
        /// </summary>
        [JsonProperty("version")]
        public int? Version { get; set; }
    }
}
