/*
 * Asks the client, through a dialog request, to capture a page's live HTML and turns the reply
 * into an agent tool result. ExecuteAsync checks the raw argument JSON through
 * CaptureToolArgumentsContract, builds CapturePageDomParameters from the viewport size and the
 * parsed target context, and awaits RequestDialogAsync. A null reply becomes a "cancelled" result,
 * and a failed reply or one with no HTML becomes an error. A successful reply is returned three
 * ways: a short message, a JSON summary with a whitespace-collapsed preview, and model content
 * holding the full HTML. The static helpers share NormalizeLength and NormalizeScope, so every
 * output reports the same length and scope.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

public class CapturePageDomFunction : AgentDialogFunction
{
    /// <summary>
    /// Scope reported when the reply leaves it blank. The cancelled result also uses it, since no
    /// scope is ever requested.
    /// </summary>
    private const string DefaultScope = "page";
    /// <summary>
    /// Preview cap before "..." is appended, so a preview is at most 403 characters long.
    /// </summary>
    private const int PreviewLength = 400;

    public CapturePageDomFunction(ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService)
        : base(traceLog, agentRepository, taskService)
    {
    }

    public override string FunctionName => "capture-page-dom";

    public override string Description => "Capture the live DOM from the active page iframe in the editor and return the raw HTML in the tool result for analysis.";

    public override string DefaultFolderName => "Research";

    /// <summary>
    /// Schema shown to the model. coordinateVersion, store, itemId, language and version are
    /// required; title and the two viewport sizes are optional. The property names match the JSON
    /// names on CapturePageDomArgs.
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
                    description = "Optional title for the DOM capture request."
                },
                ["viewportWidth"] = new()
                {
                    type = "integer",
                    description = "Optional render viewport width in CSS pixels. Only applies to background captures (when the page is rendered offscreen because no browser is attached); ignored when capturing a page already open in the editor. Defaults to 1280. Use a small width (e.g. 390) for a mobile layout."
                },
                ["viewportHeight"] = new()
                {
                    type = "integer",
                    description = "Optional render viewport height in CSS pixels for background captures. Defaults to 900."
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
        // Partial or streaming calls get no result; work starts only once the argument JSON is
        // complete.
        if (!isComplete)
            return null;

        // On success this yields both the typed arguments and the target context sent to the
        // client. On failure, the contract's message is returned unchanged as the tool error.
        var parsedArgs = CaptureToolArgumentsContract.TryParseCapturePageDom(args, out var dialogArgs, out var targetContext, out var contractErrorMessage);

        if (!parsedArgs)
        {
            return new ToolCallResult
            {
                Error = contractErrorMessage
            };
        }

        var parameters = new CapturePageDomParameters
        {
            ViewportWidth = dialogArgs.ViewportWidth,
            ViewportHeight = dialogArgs.ViewportHeight,
            TargetContext = targetContext
        };
        // A blank or whitespace title falls back to a fixed default.
        var title = string.IsNullOrWhiteSpace(dialogArgs.Title)
            ? "Capture page DOM"
            : dialogArgs.Title;

        // Passes the base-class NoDialogTimeout as the final positional argument and sends no
        // description.
        var result = await RequestDialogAsync<CapturePageDomResult>(
            dialogType: "capture-page-dom",
            parameters: parameters,
            context: context,
            title: title,
            description: null,
            NoDialogTimeout
        );

        if (result is null)
        {
            // Treated as a cancellation, not an error, so the caller still gets a JSON body with
            // status "cancelled".
            return new ToolCallResult
            {
                Message = "Page DOM capture was cancelled or did not complete.",
                Json = JsonConvert.SerializeObject(new CapturePageDomToolResult
                {
                    Status = "cancelled",
                    Scope = DefaultScope
                })
            };
        }

        // A reply flagged as successful still counts as a failure when its HTML is null or
        // whitespace.
        if (!result.Success || !HasHtml(result))
        {
            return new ToolCallResult
            {
                Error = BuildFailureMessage(result, "Failed to capture the current page DOM.")
            };
        }

        // The summary carries only a preview. The full HTML goes to the model through
        // ModelContent.
        var structuredResult = BuildStructuredResult(result);

        return new ToolCallResult
        {
            Message = BuildSuccessMessage(result),
            Json = JsonConvert.SerializeObject(structuredResult),
            ModelContent = BuildModelContent(result)
        };
    }

    /// <summary>
    /// Null-safe, so it also returns false for a null result.
    /// </summary>
    internal static bool HasHtml(CapturePageDomResult? result)
    {
        return !string.IsNullOrWhiteSpace(result?.Html);
    }

    internal static string BuildSuccessMessage(CapturePageDomResult result)
    {
        // Example: with Length unset and 5000 characters of HTML, the message reads "(5000
        // characters)". With no length at all, the count is left out.
        var length = NormalizeLength(result);

        return length > 0
            ? $"Captured the current page DOM ({length} characters)."
            : "Captured the current page DOM.";
    }

    /// <summary>
    /// Truncated is always false here, because the full HTML is passed on untruncated. A blank
    /// document title becomes null.
    /// </summary>
    internal static CapturePageDomToolResult BuildStructuredResult(CapturePageDomResult result)
    {
        return new CapturePageDomToolResult
        {
            Status = "success",
            Scope = NormalizeScope(result?.Scope),
            Length = NormalizeLength(result),
            Truncated = false,
            DocumentTitle = string.IsNullOrWhiteSpace(result?.DocumentTitle) ? null : result.DocumentTitle,
            Preview = BuildPreview(result?.Html)
        };
    }

    /// <summary>
    /// Returns null without HTML. Otherwise it returns one text part: a header line, the scope, an
    /// optional character count and title, a blank line, then the full HTML inside an html code
    /// fence.
    /// </summary>
    internal static List<object>? BuildModelContent(CapturePageDomResult result)
    {
        if (!HasHtml(result))
            return null;

        var totalLength = NormalizeLength(result);
        var contentLines = new List<string>
        {
            "Captured the live DOM from the active page iframe. Analyze this HTML directly.",
            $"Scope: {NormalizeScope(result.Scope)}"
        };

        if (totalLength > 0)
        {
            contentLines.Add($"Character count: {totalLength}");
        }

        if (!string.IsNullOrWhiteSpace(result.DocumentTitle))
        {
            contentLines.Add($"Document title: {result.DocumentTitle}");
        }

        // The blank line separates the header lines from the fenced HTML.
        contentLines.Add(string.Empty);
        contentLines.Add("```html");
        contentLines.Add(result.Html);
        contentLines.Add("```");

        return new List<object>
        {
            new TextChatContent
            {
                Type = "text",
                Text = string.Join("\n", contentLines)
            }
        };
    }

    /// <summary>
    /// Uses the reported Length only when it is positive; otherwise it counts the HTML itself.
    /// Example: Length 0 with Html "abc" gives 3, and a null result gives 0.
    /// </summary>
    private static int NormalizeLength(CapturePageDomResult? result)
    {
        if (result?.Length is > 0)
        {
            return result.Length.Value;
        }

        return result?.Html?.Length ?? 0;
    }

    /// <summary>
    /// Example: " Body " becomes "body", and null or whitespace becomes "page".
    /// </summary>
    private static string NormalizeScope(string? scope)
    {
        return string.IsNullOrWhiteSpace(scope)
            ? DefaultScope
            : scope.Trim().ToLowerInvariant();
    }

    private static string? BuildPreview(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        // Each run of whitespace, including newlines, collapses to one space. Example: 1000
        // characters that collapse to 900 give the first 400 plus "...".
        var normalized = Regex.Replace(html, @"\s+", " ").Trim();
        if (normalized.Length <= PreviewLength)
            return normalized;

        return normalized[..PreviewLength] + "...";
    }

    /// <summary>
    /// Null gives the fallback. If any of ErrorCode, RequiredContext, CurrentContext or
    /// RecommendedAction is present, an actionable error is built, deriving the recommended action
    /// from RequiredContext when none was sent. Otherwise the reply's non-blank Error wins over the
    /// fallback.
    /// </summary>
    private static string BuildFailureMessage(CapturePageDomResult? result, string fallbackMessage)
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

    /// <summary>Parameters for capturing the DOM of the active page iframe in the editor.</summary>
    [PreserveNames]
    public class CapturePageDomArgs
    {
        /// <summary>
        /// Every property is nullable, so an omitted key deserializes to null rather than to zero
        /// or an empty value.
        /// </summary>
        [JsonProperty("coordinateVersion")]
        public int? CoordinateVersion { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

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
