/*
 * Exposes an "edit-image" agent tool that edits existing images with an AI image model, saves the
 * result as a new media item and, when the source was an image field, writes that media item back
 * into the field. ExecuteAsync checks the arguments and then picks a model, the source images and
 * a target media place, in that order. EditImageAndCreateMediaItem calls the model, uploads the
 * result and records the cost. When a field is known, AssignGeneratedImageToFieldAsync locks that
 * field, saves the new value through the shared EditService, and releases the lock even when the
 * save fails.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content;
using Ixrovik.Content.Editor;
using Ixrovik.DependencyInjection;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Settings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions;

using Ixrovik;
using Ixrovik.Services;

/// <summary>
/// Function that edits an existing image using the found AI model.
/// </summary>
public class EditImageFunction : BaseImageGenerationFunction
{
	public static readonly Guid EditImageToolTemplateId = Guid.Parse("8f2e4a6b-3c5d-4e7f-9a1b-2d3e4f5a6b7c");

	/// <summary>
	/// Bound by Newtonsoft.Json from the model's tool-call arguments, so every property may be
	/// null. ExecuteAsync enforces store, prompt and language itself.
	/// </summary>
	public class EditImageFunctionArgs
	{
		[JsonProperty("store")]
		public string Store { get; set; }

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

		[JsonProperty("language")]
		public string Language { get; set; }

		[JsonProperty("version")]
		public int? Version { get; set; }

		[JsonProperty("quality")]
		public string Quality { get; set; }

		/// <summary>
		/// When Size or Moderation is empty, ExecuteAsync uses "1024x1024" and "auto".
		/// </summary>
		[JsonProperty("size")]
		public string Size { get; set; }

		[JsonProperty("moderation")]
		public string Moderation { get; set; }
	}

	/// <summary>
	/// Both reader fields are set once in the innermost constructor and never change afterwards.
	/// </summary>
	private readonly IImageEditSourceReader _imageEditSourceReader;
	private readonly IxrovikSettings _ixrovikSettings;
	private readonly QuotaService _quotaService;
	private readonly EditService _editService;
	private readonly IImageFieldAssignmentReader _imageFieldAssignmentReader;
	private readonly ImageGenerator _imageGenerator;

	/// <summary>
	/// Passes a null field-assignment reader down the chain, so the innermost constructor falls
	/// back to NativeAdapterAccess.Resolve with its factory.
	/// </summary>
	public EditImageFunction(
		ImageGenerator imageGenerator,
		ITraceLog traceLog,
		IxrovikSettings ixrovikSettings,
		ISchemaRestrictionGuard schemaRestrictionGuard,
		QuotaService quotaService,
		EditService editService,
		IPageItemLookup pageItemLookup,
		IAgentDocumentRepository agentDocumentRepository = null,
		IMediaEditor mediaEditor = null)
		: this(imageGenerator, traceLog, ixrovikSettings, schemaRestrictionGuard, quotaService, editService, pageItemLookup, agentDocumentRepository, mediaEditor, (IImageFieldAssignmentReader)null)
	{
	}

	public EditImageFunction(
		ImageGenerator imageGenerator,
		ITraceLog traceLog,
		IxrovikSettings ixrovikSettings,
		ISchemaRestrictionGuard schemaRestrictionGuard,
		QuotaService quotaService,
		EditService editService,
		IPageItemLookup pageItemLookup,
		IAgentDocumentRepository agentDocumentRepository,
		IMediaEditor mediaEditor,
		IImageFieldAssignmentReader imageFieldAssignmentReader)
		: this(imageGenerator, traceLog, ixrovikSettings, schemaRestrictionGuard, quotaService, editService, pageItemLookup, agentDocumentRepository, mediaEditor, imageFieldAssignmentReader, (IImageEditSourceReader)null)
	{
	}

	public EditImageFunction(
		ImageGenerator imageGenerator,
		ITraceLog traceLog,
		IxrovikSettings ixrovikSettings,
		ISchemaRestrictionGuard schemaRestrictionGuard,
		QuotaService quotaService,
		EditService editService,
		IPageItemLookup pageItemLookup,
		IAgentDocumentRepository agentDocumentRepository,
		IMediaEditor mediaEditor,
		IImageFieldAssignmentReader imageFieldAssignmentReader,
		IImageEditSourceReader imageEditSourceReader) : base(traceLog)
	{
		_imageGenerator = imageGenerator;
		// The factory lambda builds the source reader from the guard, media editor, trace log and
		// document repository; it is used when Resolve does not take the passed-in reader.
		_imageEditSourceReader =
			NativeAdapterAccess.Resolve(
				imageEditSourceReader,
				"Native image edit sources",
				(ImageEditSourceReaderFactory factory) => factory(schemaRestrictionGuard, mediaEditor, traceLog, agentDocumentRepository));
		_ixrovikSettings = ixrovikSettings;
		_quotaService = quotaService;
		_editService = editService;
		// Same resolution as above: the assignment reader comes from the passed-in instance or
		// from a factory built on the page-item lookup.
		_imageFieldAssignmentReader =
			NativeAdapterAccess.Resolve(
				imageFieldAssignmentReader,
				"Native image field assignment",
				(ImageFieldAssignmentReaderFactory factory) => factory(pageItemLookup));
	}

	public override string FunctionName => "edit-image";
	public override string Description => "Edit an existing image using AI. Can edit images from picture fields or media items directly.";

	public override Guid ToolTemplateId => EditImageToolTemplateId;

	/// <summary>
	/// The tool item must carry a "Model" field.
	/// </summary>
	public override IReadOnlyList<string> GetRequiredFieldNames() => new[] { "Model" };

	/// <summary>
	/// Builds the JSON schema the model sees. The schema does not require itemId, componentId or
	/// field, because documentIds or mediaItemIds can supply the images instead.
	/// </summary>
	public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
	{
		var parameters = new Dictionary<string, GptFunctionParameter>
		{
			["store"] = new GptFunctionParameter
			{
				type = "string",
				description = "Required exact content store for source items, field context and output media. No default store is assumed."
			},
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
				description = "Optional. Array of media item IDs to use as input images",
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
			},
		};
		// Appends the base class's image-generation parameters for the current tool item to the
		// same dictionary before the schema is returned.
		AddImageGenerationParameters(parameters, context.ToolItem);

		return Task.FromResult(new GptFunctionParameters
		{
			type = "object",
			properties = parameters,
			required = new List<string> { "store", "prompt", "language" }
		});
	}

	/// <summary>
	/// The label depends only on whether field is empty, so calls that use only documentIds are
	/// still labelled "media item". Arguments that do not parse leave the label unchanged.
	/// </summary>
	public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
	{
		var args = ParseFunctionArgs<EditImageFunctionArgs>(extendedToolCall.Function.Arguments);
		if (args == null) return Task.CompletedTask;

		string sourceType = string.IsNullOrEmpty(args.Field) ? "media item" : "image field";
		extendedToolCall.DisplayName = $"Edit image from {sourceType}: '{args.Prompt}'";

		return Task.CompletedTask;
	}

	public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
	{
		// While a tool call is still streaming, or has no arguments yet, the method returns null
		// and does nothing.
		if (!isComplete || string.IsNullOrWhiteSpace(args)) return null;

		var functionArgs = ParseFunctionArgs<EditImageFunctionArgs>(args);
		if (functionArgs == null)
		{
			return new ToolCallResult { Error = "Invalid arguments" };
		}
		// The store must equal its trimmed form, so " master" or "master " is rejected rather than
		// quietly corrected.
		if (string.IsNullOrWhiteSpace(functionArgs.Store) || functionArgs.Store != functionArgs.Store.Trim())
			return new ToolCallResult { Error = "store is required and must be an exact unpadded identity" };

		if (string.IsNullOrEmpty(functionArgs.Prompt))
			return isComplete ? new ToolCallResult { Error = "Prompt is required for image editing" } : null;
		if (string.IsNullOrWhiteSpace(functionArgs.Language))
			return new ToolCallResult { Error = "language is required" };

		// Uses the agent's own profile when it has a ProfileId, otherwise the default profile. If
		// neither exists, the call stops here.
		var profile = context.Agent?.ProfileId.HasValue == true
			? AiHelper.GetAgentProfile(context.Agent.ProfileId.Value)
			: AiHelper.GetDefaultAgentProfile();

		if (profile == null)
			return new ToolCallResult { Error = "AI profile not configured" };

		// Get the AI image model from tool configuration or the settings default.
		AiImageModel model = null;
		var toolConfig = context.ToolItem;
		// A tool-level ModelId is used only when it is not Guid.Empty and an IAiModelResolver can
		// be resolved. For example, a tool with ModelId = Guid.Empty falls through to the settings
		// default.
		if (toolConfig?.ModelId is { } toolModelId && toolModelId != Guid.Empty)
		{
			model = ServiceLocator.ServiceProvider?.GetService(typeof(IAiModelResolver)) is IAiModelResolver resolver
				? resolver.GetImageModel(toolModelId)
				: null;
		}
		model ??= _ixrovikSettings.GetDefaultImageModel();
		if (model == null)
			return new ToolCallResult { Error = $"AI model not found. Check tool configuration or settings default!" };

		// Sends both the explicit arguments and the agent's current field context (item, field,
		// store) to the reader. The reader decides which images to edit and which field, if any,
		// to write back to.
		ImageEditSources sources = await _imageEditSourceReader.ReadAsync(new ImageEditSourceRequest
		{
			StoreId = functionArgs.Store,
			ContextStoreId = context.Agent?.Context?.Field?.Item?.Database,
			ItemId = functionArgs.ItemId,
			ComponentId = functionArgs.ComponentId,
			Field = functionArgs.Field,
			DocumentIds = functionArgs.DocumentIds,
			MediaItemIds = functionArgs.MediaItemIds,
			Language = functionArgs.Language,
			Version = functionArgs.Version,
			ContextItemId = context.Agent?.Context?.Field?.Item?.Id,
			ContextFieldId = context.Agent?.Context?.Field?.FieldId,
			AgentId = context.Agent?.Id
		});
		if (!sources.Success) return new ToolCallResult { Error = sources.Error };
		AgentMediaPlace place;
		// A store with store placement resolves its place directly from the store and language.
		// Any other store needs a concrete media folder, found by the steps below.
		if (ContractAgentMedia.PlacementOf(functionArgs.Store) == MediaPlacement.Store)
		{
			place = AgentMediaPlace.Resolve(functionArgs.Store, null, "targetFolderId", functionArgs.Language, null, out var storeFolderError);
			if (place == null) return new ToolCallResult { Error = storeFolderError };
		}
		else
		{
			var rawTargetFolder = await _imageEditSourceReader
				.GetTargetFolderAsync(functionArgs.Store, toolConfig?.DefaultMediaFolderId, sources.SourceMediaItem, functionArgs.Language);
			// The returned folder's store must match the requested store exactly (ordinal
			// comparison), so "Master" against "master" is refused.
			if (rawTargetFolder == null || !string.Equals(rawTargetFolder.StoreId, functionArgs.Store, StringComparison.Ordinal))
			{
				return new ToolCallResult { Error = "No unambiguous media target folder exists in the requested store." };
			}
			var targetFolder = MediaFolderTarget.From(rawTargetFolder);
			// The user-folder step can replace the folder, so its store is checked again below.
			targetFolder = await GetTargetFolderWithUserFolderAsync(toolConfig, targetFolder, user);
			if (targetFolder == null || !string.Equals(targetFolder.StoreId, functionArgs.Store, StringComparison.Ordinal))
			{
				return new ToolCallResult { Error = "The media folder result does not belong to the requested store." };
			}
			place = AgentMediaPlace.InFolder(targetFolder);
		}

		var size = !string.IsNullOrEmpty(functionArgs.Size) ? functionArgs.Size : "1024x1024";
		var moderation = !string.IsNullOrEmpty(functionArgs.Moderation) ? functionArgs.Moderation : "auto";
		// Builds a client for the chosen model, passing it the trace log.
		ImageBaseClient imageClient = ImageBaseClient.Create(model, TraceLog);

		// Returns the new media id and its cost, or (null, 0) on any failure.
		var (editedImageUrl, editCost) = await EditImageAndCreateMediaItem(
			imageClient,
			sources.Images,
			functionArgs.Prompt,
			size,
			moderation,
			place,
			user,
			context
		);

		// The write-back happens only when the sources named a field and the edit produced a media
		// id. A pure media-item edit stops after the upload.
		if (sources.FieldId != null && !string.IsNullOrEmpty(editedImageUrl))
		{
			// The id returned by the upload is parsed back into a Guid to build the field value.
			var newMediaId = Guid.Parse(editedImageUrl);
			var fieldError = await AssignGeneratedImageToFieldAsync(
				callId, sources.FieldItem, sources.FieldId.Value, sources.ContextItem, newMediaId, user, context
			);
			if (!string.IsNullOrWhiteSpace(fieldError))
			{
				// The image already exists and has been charged at this point, so the error keeps
				// its cost.
				return new ToolCallResult
				{
					Error = $"Image edited successfully, but assigning it to the field failed: {fieldError}",
					ImageCost = editCost
				};
			}
		}

		// A null id gives "Image editing failed" with the zero cost returned by the helper.
		return new ToolCallResult
		{
			Message = editedImageUrl != null
				? GeneratedMediaToolResult.Format("Image edited successfully.", editedImageUrl)
				: "Image editing failed",
			ImageCost = editCost
		};
	}

	/// <summary>
	/// Writes the edited image into the field under an agent field lock and saves it through the edit service.
	/// </summary>
	private async Task<string> AssignGeneratedImageToFieldAsync(string callId, ContentItemDescriptor fieldItem, Guid fieldId, ContentItemDescriptor contextItem, Guid newMediaId, User user, AgentFunctionCallContext context)
	{
		if (fieldItem == null)
			return "Image field item not found";
		if (context?.Session == null)
			return "No active edit session found";

		// Without an agent, a fresh Guid serves as the lock owner. The same value is used to
		// release the lock in the finally block.
		var agentFieldLockId = context.Agent?.Id ?? Guid.NewGuid();
		var lockSubject = AgentAccess.NamedSubject(AgentToolExecutionIdentity.Resolve(context, user).AccountName);
		// Checked before any lock is taken, so this early return leaves nothing to release.
		if (lockSubject == null)
		{
			return "The agent's field edit names no person to act for, so no field was locked and nothing was written.";
		}
		// Maps the content descriptor to the session form the edit service expects; StoreId goes
		// into Database.
		var sessionItemDescriptor = new ItemDescriptor
		{
			Id = fieldItem.Id.ToString(),
			Name = fieldItem.Name,
			Path = fieldItem.Path,
			Language = fieldItem.LanguageName,
			Version = fieldItem.Version,
			Database = fieldItem.StoreId
		};
		var lockResult = _editService.LockFieldForAgent(
			sessionItemDescriptor,
			fieldId,
			agentFieldLockId,
			context.Session.SessionId,
			lockSubject,
			EditFieldOperationDispatcher.RunPersonOf(context, context.Session));
		// If the lock fails the method returns before the try block, so ReleaseFieldLocks never
		// runs for a lock this call does not hold.
		if (!lockResult.Success)
			return lockResult.Error ?? "Failed to acquire field lock";

		try
		{
			// With no user given, one is made from the session user's name. In every case the user
			// is marked as AI and tied to the agent id when one is known.
			user ??= new User { Name = context.Session.User?.Name ?? "unknown", Ai = true, AgentId = context.Agent?.Id.ToString() };
			if (!user.Ai) user.Ai = true;
			if (string.IsNullOrWhiteSpace(user.AgentId) && context.Agent != null)
				user.AgentId = context.Agent.Id.ToString();

			var mainItem = _imageFieldAssignmentReader.GetMainItem(contextItem, fieldItem, context.Session.Item);
			// Uses the tool call id as the operation id when it has one, so the saved edit can be
			// matched to the tool call that caused it.
			var editFieldOperation = new EditFieldOperation
			{
				Id = string.IsNullOrWhiteSpace(callId) ? Guid.NewGuid().ToString() : callId,
				FieldId = fieldId,
				ItemId = fieldItem.Id,
				Type = "edit-field",
				User = user,
				MainItem = mainItem,
				ToolCallId = context.CurrentToolCall?.ToolCallId
			};

			// Tries the contract save path first. Only when that path declines is the field value
			// built here, with a revision read expected just before the save.
			bool contractSaved = await ContractImageFieldSave.TryMarkCanonicalAsync(
				editFieldOperation, fieldItem.StoreId, fieldItem.Id, fieldItem.LanguageName,
				fieldItem.Version, fieldId, newMediaId);
			if (!contractSaved)
			{
				editFieldOperation.Value = _imageFieldAssignmentReader.BuildFieldValue(fieldItem, fieldId, newMediaId);
				_editService.ExpectRevisionReadJustBeforeSave(
					editFieldOperation, fieldItem.StoreId, fieldItem.Id, fieldItem.LanguageName,
					fieldItem.Version);
			}
			// The caller treats a non-empty returned string as the error text.
			return await _editService.Execute(editFieldOperation, context.Session);
		}
		finally
		{
			// Runs after Execute, whether it succeeds or throws.
			_editService.ReleaseFieldLocks(agentFieldLockId);
		}
	}

	/// <summary>
	/// Sends the source images to the model, uploads the first result as a JPEG media item and
	/// records its cost. Every failure comes back as (null, 0) instead of an exception.
	/// </summary>
	private async Task<(string imageUrl, decimal cost)> EditImageAndCreateMediaItem(
		ImageBaseClient imageClient,
		List<byte[]> sourceImagesData,
		string prompt,
		string size,
		string moderation,
		AgentMediaPlace place,
		User user,
		AgentFunctionCallContext context)
	{
		try
		{
			// Status messages are sent only when a stream callback exists; without one the work
			// runs silently.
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

			// Asks for one image at the chosen size and moderation; the unnamed null argument is
			// passed as given.
			var editedImageResult = await imageClient.EditImageData(
				sourceImagesData,
				prompt,
				null,
				size,
				1,
				TraceLog,
				85L,
				moderation
			);

			// A missing result or missing image data returns (null, 0) before any upload happens.
			if (editedImageResult?.ImageData == null)
			{
				return (null, 0m);
			}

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

			// The bytes are stored as "edited-image.jpg" with type image/jpeg in the place chosen
			// earlier, and the prompt goes along with the upload.
			var made = await AgentMediaUploads.UploadAsync(
				_editService, context, user, null, place, prompt,
				"edited-image.jpg", "image/jpeg", editedImageResult.ImageData);
			TraceLog.Info<EditImageFunction>($"Created edited image medium: {made.BracedId}");

			// Cost is charged to the given user, then the session user, then "unknown".
			var userName = user?.Name ?? context?.Session?.User?.Name ?? "unknown";
			// A failure to record the cost is only logged, so the edit still succeeds and the cost
			// is still returned.
			try
			{
				await _quotaService.AddImageCostAsync(userName, editedImageResult.Cost, 1);
				TraceLog.Info<EditImageFunction>($"Recorded image editing cost: {editedImageResult.Cost} USD for user {userName}");
			}
			catch (Exception ex)
			{
				TraceLog.Warn<EditImageFunction>($"Failed to record image cost: {ex.Message}");
			}

			return (made.BracedId, editedImageResult.Cost);
		}
		catch (Exception ex)
		{
			TraceLog.Error<EditImageFunction>($"Error in image editing task", ex);
			return (null, 0m);
		}
	}
}
