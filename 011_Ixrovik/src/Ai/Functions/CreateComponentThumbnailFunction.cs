/*
 * Exposes an agent tool that captures a rendered component on a page and sets the image as the
 * palette thumbnail of that component's type. It also defines the JSON shape reported back to the
 * model. The model's arguments are described by GetParametersAsync and parsed by
 * CaptureToolArgumentsContract inside ExecuteAsync. They are then passed to a dialog through
 * RequestDialogAsync, and the dialog's answer becomes a cancelled, error or success tool result.
 * GetApprovalInfo decides whether supervised mode needs the person's approval, and
 * SetToolCallDescriptionAsync labels the call in the chat.
 */
namespace Ixrovik.Ai.Functions
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Ixrovik.Ai.Clients;
    using Ixrovik.Agents;
    using Ixrovik.Content;
    using Ixrovik.Tasks;

    #endregion

    /// <summary>
    /// Status and ComponentId carry no null-handling setting, so they are always written. The other
    /// properties are left out of the JSON when null, which is why the cancelled result below
    /// serializes to just status and componentId.
    /// </summary>
    [PreserveNames]
    public class CreateComponentThumbnailToolResult
    {
        #region Properties

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("componentId")]
        public string ComponentId { get; set; }

        [JsonProperty("mediaItemId", NullValueHandling = NullValueHandling.Ignore)]
        public string MediaItemId { get; set; }

        [JsonProperty("mediaItemPath", NullValueHandling = NullValueHandling.Ignore)]
        public string MediaItemPath { get; set; }

        [JsonProperty("thumbnailUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string ThumbnailUrl { get; set; }

        [JsonProperty("renderingItemId", NullValueHandling = NullValueHandling.Ignore)]
        public string RenderingItemId { get; set; }

        [JsonProperty("imageWidth", NullValueHandling = NullValueHandling.Ignore)]
        public int? ImageWidth { get; set; }

        [JsonProperty("imageHeight", NullValueHandling = NullValueHandling.Ignore)]
        public int? ImageHeight { get; set; }

        #endregion
    }

    public class CreateComponentThumbnailFunction : AgentDialogFunction
    {
        #region Constructors

        /// <summary>
        /// Holds no state of its own; the three dependencies go to the dialog-capable base class
        /// that RequestDialogAsync belongs to.
        /// </summary>
        public CreateComponentThumbnailFunction(ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService)
          : base(traceLog, agentRepository, taskService)
        {
        }

        #endregion

        #region Properties

        public override string FunctionName
        {
            // The tool name the model calls. ExecuteAsync passes the same text separately as the
            // dialog name, so changing one does not change the other.
            get { return "create-component-thumbnail"; }
        }

        public override string Description
        {
            get
            {
                return "Captures a rendered component and assigns the image as the component type's palette thumbnail. " +
                    "Requires the exact page store, ID, language, version, and component instance ID. The thumbnail is shared by all instances of that rendering or content-part type.";
            }
        }

        public override string DefaultFolderName
        {
            get { return "Components"; }
        }

        #endregion

        /// <summary>
        /// Deserialization target for the model's arguments; each JsonProperty name must match a
        /// key in the schema built by GetParametersAsync. The numbers are nullable so that a
        /// missing value stays null rather than becoming 0.
        /// </summary>
        [PreserveNames]
        public class CreateComponentThumbnailArgs
        {
            #region Properties

            [JsonProperty("coordinateVersion")]
            public int? CoordinateVersion { get; set; }

            [JsonProperty("pageStore")]
            public string PageStore { get; set; }

            [JsonProperty("pageId")]
            public string PageId { get; set; }

            [JsonProperty("pageLanguage")]
            public string PageLanguage { get; set; }

            [JsonProperty("pageVersion")]
            public int? PageVersion { get; set; }

            [JsonProperty("componentId")]
            public string ComponentId { get; set; }

            [JsonProperty("padding")]
            public int? Padding { get; set; }

            [JsonProperty("viewportWidth")]
            public int? ViewportWidth { get; set; }

            [JsonProperty("viewportHeight")]
            public int? ViewportHeight { get; set; }

            #endregion
        }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // Six keys are required. Padding and the viewport size are optional: the defaults
            // named in their descriptions (8, 1280, 900) are not applied in this file, because
            // ExecuteAsync passes these values through unchanged and null when absent.
            GptFunctionParameters parameters = new GptFunctionParameters
            {
                @type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["coordinateVersion"] = new GptFunctionParameter { @type = "integer", description = "Required. Capture coordinate schema version; use 1." },
                    ["pageStore"] = new GptFunctionParameter { @type = "string", description = "Required. Exact content store identity of the page." },
                    ["pageId"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "Required. ID of the page containing the rendered component."
                    },
                    ["pageLanguage"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "Required. Language of the page, e.g. 'en'."
                    },
                    ["pageVersion"] = new GptFunctionParameter
                    {
                        @type = "integer",
                        description = "Required. Version of the page (0 for latest)."
                    },
                    ["componentId"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "Required. Instance ID of the rendered component to capture."
                    },
                    ["padding"] = new GptFunctionParameter
                    {
                        @type = "integer",
                        description = "Optional padding in pixels around the component. Defaults to 8."
                    },
                    ["viewportWidth"] = new GptFunctionParameter
                    {
                        @type = "integer",
                        description = "Optional viewport width in CSS pixels for background rendering. Defaults to 1280."
                    },
                    ["viewportHeight"] = new GptFunctionParameter
                    {
                        @type = "integer",
                        description = "Optional viewport height in CSS pixels for background rendering. Defaults to 900."
                    }
                },
                required = new List<string> { "coordinateVersion", "pageStore", "pageId", "pageLanguage", "pageVersion", "componentId" }
            };

            return Task.FromResult(parameters);
        }

        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            // Outside supervised mode the tool runs without asking, whatever the arguments are.
            if (!context.IsSupervisedMode)
            {
                return new ApprovalInfo { Status = ApprovalStatus.NotRequired };
            }

            // Can run on arguments that are still streaming in, so a failed parse is expected and
            // yields null.
            var parsedArgs = this.ParseFunctionArgs<CreateComponentThumbnailArgs>(args);
            if (parsedArgs == null)
            {
                // An unparseable call stays Pending while more text may arrive. Once complete it
                // needs no approval here, since ExecuteAsync's own parse then returns the error.
                return new ApprovalInfo
                {
                    Status = isComplete ? ApprovalStatus.NotRequired : ApprovalStatus.Pending,
                    Summary = isComplete
                        ? "This will replace a component type's shared palette thumbnail."
                        : "Awaiting arguments to evaluate approval for create-component-thumbnail.",
                    RiskLevel = "low"
                };
            }

            // Any parsed arguments require approval, whatever page or component they name.
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = "This will replace the component type's shared palette thumbnail using the rendered component.",
                RiskLevel = "low"
            };
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Partial arguments produce no result and open no dialog.
            if (!isComplete)
            {
                return null;
            }

            // The contract both validates the arguments and builds the page target (store, ID,
            // language, version). Its error text is returned to the model unchanged.
            if (!CaptureToolArgumentsContract.TryParseCreateComponentThumbnail(
                    args, out CreateComponentThumbnailArgs functionArgs, out CapturePageTargetContext targetContext, out string coordinateError))
            {
                return new ToolCallResult { Error = coordinateError };
            }

            // The component ID is trimmed for the dialog only; the cancelled result below echoes
            // the untrimmed value the model sent.
            var parameters = new CreateComponentThumbnailParameters
            {
                ComponentId = functionArgs.ComponentId.Trim(),
                Padding = functionArgs.Padding,
                ViewportWidth = functionArgs.ViewportWidth,
                ViewportHeight = functionArgs.ViewportHeight,
                TargetContext = targetContext
            };

            // Waits for the dialog. The last two strings are its title and explanation as the
            // person sees them.
            var result = await this.RequestDialogAsync<CreateComponentThumbnailResult>(
                 "create-component-thumbnail",
                 parameters,
                 context,
                 "Create component thumbnail",
                 "Capture the rendered component and save it as the shared palette thumbnail.");

            // A null dialog result is treated as the person cancelling. It is reported as a normal
            // message with status "cancelled", not as an error.
            if (result == null)
            {
                return new ToolCallResult
                {
                    Message = "Component thumbnail creation was cancelled.",
                    Json = JsonConvert.SerializeObject(new CreateComponentThumbnailToolResult
                    {
                        Status = "cancelled",
                        ComponentId = functionArgs.ComponentId
                    })
                };
            }

            if (!result.Success)
            {
                // Falls back to a generic message when the dialog reports failure without giving
                // an error text.
                return new ToolCallResult
                {
                    Error = result.Error ?? "Failed to create the component thumbnail."
                };
            }

            // Copies the dialog's values into the result; any value the dialog left null is
            // omitted from the JSON.
            return new ToolCallResult
            {
                Message = "Created and assigned the component palette thumbnail.",
                Json = JsonConvert.SerializeObject(new CreateComponentThumbnailToolResult
                {
                    Status = "success",
                    ComponentId = result.ComponentId,
                    MediaItemId = result.MediaItemId,
                    MediaItemPath = result.MediaItemPath,
                    ThumbnailUrl = result.ThumbnailUrl,
                    RenderingItemId = result.RenderingItemId,
                    ImageWidth = result.ImageWidth,
                    ImageHeight = result.ImageHeight
                })
            };
        }

        public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
        {
            // The arguments may be partial or unparseable here, hence the null-conditional. For
            // example, componentId "hero-1" gives "Create component thumbnail for 'hero-1'", while
            // a missing or blank ID gives the plain label.
            var args = this.ParseFunctionArgs<CreateComponentThumbnailArgs>(extendedToolCall.Function.Arguments);
            extendedToolCall.DisplayName = string.IsNullOrWhiteSpace(args?.ComponentId)
                ? "Create component thumbnail"
                : $"Create component thumbnail for '{args.ComponentId}'";
            return Task.CompletedTask;
        }
    }
}
