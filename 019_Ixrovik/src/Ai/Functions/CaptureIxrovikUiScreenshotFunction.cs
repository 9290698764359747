/*
 * Offers the model a tool that captures the visible Ixrovik UI and returns the image in the tool
 * result. Only a complete call does anything. It reads the optional title, description and
 * padding, then builds capture parameters fixed to the "editor-ui" scope with a target context
 * taken from the agent. It sends them as a "capture-page-screenshot" dialog request through the
 * base class and waits up to two minutes. The reply becomes one of three results: cancelled,
 * error, or success. The success result's message, JSON and model content come from static helpers
 * on CapturePageScreenshotFunction.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    [PreserveNames]
    public class CaptureIxrovikUiScreenshotFunction : AgentDialogFunction
    {
        /// <summary>
        /// Only forwards its dependencies to the base class. The dialog plumbing used by
        /// ExecuteAsync lives there.
        /// </summary>
        public CaptureIxrovikUiScreenshotFunction(
            ITraceLog traceLog,
            Agents.IAgentRepository agentRepository,
            Tasks.ITaskService taskService)
            : base(traceLog, agentRepository, taskService)
        {
        }

        public override string FunctionName => "capture-ixrovik-ui-screenshot";

        public override string Description =>
            "Capture a screenshot of the visible Ixrovik UI, including toolbars, sidebars, dialogs, and the current page frame, and return it in the tool result for visual analysis.";

        public override string DefaultFolderName => "Images";

        /// <summary>
        /// The schema has no required list, so every argument is optional and the model may call
        /// the tool with an empty object.
        /// </summary>
        public override Task<GptFunctionParameters?> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult<GptFunctionParameters?>(new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    { "title", new GptFunctionParameter { type = "string", description = "Optional title for the capture request." } },
                    { "description", new GptFunctionParameter { type = "string", description = "Optional user-facing description or instructions for the screenshot request." } },
                    { "padding", new GptFunctionParameter { type = "integer", description = "Optional padding in pixels to include around the visible Ixrovik UI screenshot." } }
                }
            });
        }

        /// <summary>
        /// Padding is nullable, so an omitted value stays null instead of becoming 0, and it is
        /// passed on unchanged.
        /// </summary>
        [PreserveNames]
        public class CaptureIxrovikUiScreenshotArgs
        {
            [JsonProperty("title")]
            public string? Title { get; set; }

            [JsonProperty("description")]
            public string? Description { get; set; }

            [JsonProperty("padding")]
            public int? Padding { get; set; }
        }

        public override async Task<ToolCallResult?> ExecuteAsync(
            string? args,
            string? callId,
            bool isComplete,
            AgentFunctionCallContext context,
            Operations.User? user = null)
        {
            // Partial streamed calls return null so that nothing is captured until the arguments
            // are final.
            if (!isComplete)
            {
                return null;
            }

            // If parsing yields null, an empty args object is used so the default title and
            // description below still apply.
            var funcArgs = ParseFunctionArgs<CaptureIxrovikUiScreenshotArgs>(args) ?? new CaptureIxrovikUiScreenshotArgs();
            // The scope string "editor-ui" is repeated in every result below, so change all uses
            // together. The context may be null, in which case a null agent is passed to
            // BuildTargetContext.
            var parameters = new CapturePageScreenshotParameters
            {
                Scope = "editor-ui",
                Padding = funcArgs.Padding,
                TargetContext = BrowserBoundCaptureSupport.BuildTargetContext(context?.Agent, null)
            };

            // Whitespace-only titles and descriptions count as missing and get the fixed defaults.
            var title = string.IsNullOrWhiteSpace(funcArgs.Title)
                ? "Capture Ixrovik UI screenshot"
                : funcArgs.Title;
            var description = string.IsNullOrWhiteSpace(funcArgs.Description)
                ? "Capture the visible Ixrovik UI and return it in the tool result."
                : funcArgs.Description;

            var result = await RequestDialogAsync<CapturePageScreenshotResult>(
                "capture-page-screenshot",
                parameters,
                context,
                title,
                description,
                TimeSpan.FromMinutes(2));

            // A null reply means the dialog was cancelled or timed out. It is reported as a
            // Message with a "cancelled" JSON status, not as an Error.
            if (result == null)
            {
                return new ToolCallResult
                {
                    Message = "Ixrovik UI screenshot capture was cancelled or did not complete.",
                    Json = JsonConvert.SerializeObject(new CapturePageScreenshotToolResult
                    {
                        Status = "cancelled",
                        Scope = "editor-ui"
                    })
                };
            }

            // A reply flagged Success still fails here if it carries no inline image, because the
            // success path needs image content for the model.
            if (!result.Success || !CapturePageScreenshotFunction.HasInlineImage(result))
            {
                return new ToolCallResult
                {
                    Error = string.IsNullOrWhiteSpace(result.Error)
                        ? "Failed to capture the Ixrovik UI screenshot."
                        : result.Error
                };
            }

            // ModelContent carries the image itself, while Message and Json summarize the capture.
            return new ToolCallResult
            {
                Message = CapturePageScreenshotFunction.BuildSuccessMessage(result, "editor-ui"),
                Json = JsonConvert.SerializeObject(CapturePageScreenshotFunction.BuildStructuredResult(result, "editor-ui")),
                ModelContent = CapturePageScreenshotFunction.BuildModelContent(result, "editor-ui")
            };
        }
    }
}
