/*
 * Exposes an agent tool that asks the client, through a dialog request, to capture the visible
 * editor UI instead of a page, and returns the image to the model. ExecuteAsync waits for complete
 * arguments, fills in a default title and description, and sends a fixed "editor-ui" scope with
 * optional padding. It maps the dialog outcome to a cancelled status, an error, or a success
 * result built by the shared CapturePageScreenshotFunction helpers.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Agents;
using Ixrovik.Operations;
using Ixrovik.Reviews;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
	[PreserveNames]
	public class CaptureIxrovikUiScreenshotFunction : AgentDialogFunction
	{
		private readonly CommentImagesStore _commentImagesStore;
		private readonly ITraceLog _traceLog;

		/// <summary>
		/// commentImagesStore is optional and is passed unchanged to
		/// CommentImageCaptureHelper.TryStoreAsync, so that call receives null when none was
		/// injected.
		/// </summary>
		public CaptureIxrovikUiScreenshotFunction(ITraceLog traceLog, IAgentRepository agentRepository, ITaskService taskService, CommentImagesStore commentImagesStore = null)
			: base(traceLog, agentRepository, taskService)
		{
			_commentImagesStore = commentImagesStore;
			_traceLog = traceLog;
		}

		public override string FunctionName => "capture-ixrovik-ui-screenshot";

		public override string Description => "Capture a screenshot of the visible Ixrovik UI, including toolbars, sidebars, dialogs, and the current page frame, and return it in the tool result for visual analysis.";

		public override string DefaultFolderName => "Images";

		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			var parameters = new GptFunctionParameters
			{
				type = "object",
				properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
				{
					["title"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional title for the capture request."
					},
					["description"] = new GptFunctionParameter
					{
						type = "string",
						description = "Optional user-facing description or instructions for the screenshot request."
					},
					["padding"] = new GptFunctionParameter
					{
						type = "integer",
						description = "Optional padding in pixels to include around the visible Ixrovik UI screenshot."
					}
				}
			};

			return Task.FromResult(parameters);
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// A call with incomplete arguments gets no result, and only a complete call opens the
			// capture dialog.
			if (!isComplete)
			{
				return null;
			}

			// Unparseable or empty arguments fall back to an empty args object, so every field
			// below counts as not supplied.
			var arguments = ParseFunctionArgs<CaptureIxrovikUiScreenshotArgs>(args) ?? new CaptureIxrovikUiScreenshotArgs();
			// The scope is always "editor-ui". Only padding comes from the caller, and it stays
			// null when omitted.
			var parameters = new CapturePageScreenshotParameters
			{
				Scope = "editor-ui",
				Padding = arguments.Padding
			};

			var title = string.IsNullOrWhiteSpace(arguments.Title) ? "Capture Ixrovik UI screenshot" : arguments.Title;
			var description = string.IsNullOrWhiteSpace(arguments.Description)
				? "Capture the visible Ixrovik UI and return it in the tool result."
				: arguments.Description;

			// The dialog reuses the "capture-page-screenshot" request type and gives up after two
			// minutes.
			var result = await RequestDialogAsync<CapturePageScreenshotResult>(
				"capture-page-screenshot",
				parameters,
				context,
				title,
				description,
				TimeSpan.FromMinutes(2));

			// A null dialog result is reported as a cancelled status in Json, not as an Error.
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

			// A reported success that carries no inline image is still treated as a failure. The
			// client's own error text is preferred over the generic one.
			if (!result.Success || !CapturePageScreenshotFunction.HasInlineImage(result))
			{
				return new ToolCallResult
				{
					Error = string.IsNullOrWhiteSpace(result.Error) ? "Failed to capture the Ixrovik UI screenshot." : result.Error
				};
			}

			// Storage is attempted only after a successful capture. Its outcome feeds both the
			// structured result and the model content.
			var commentImage = await CommentImageCaptureHelper.TryStoreAsync(_commentImagesStore, result, context, user, _traceLog);

			return new ToolCallResult
			{
				Message = CapturePageScreenshotFunction.BuildSuccessMessage(result, "editor-ui"),
				Json = JsonConvert.SerializeObject(CapturePageScreenshotFunction.BuildStructuredResult(result, "editor-ui", commentImage)),
				ModelContent = CapturePageScreenshotFunction.BuildModelContent(result, "editor-ui", commentImage)
			};
		}

		[PreserveNames]
		public class CaptureIxrovikUiScreenshotArgs
		{
			[JsonProperty("title")]
			public string Title { get; set; }

			[JsonProperty("description")]
			public string Description { get; set; }

			[JsonProperty("padding")]
			public int? Padding { get; set; }
		}
	}
}
