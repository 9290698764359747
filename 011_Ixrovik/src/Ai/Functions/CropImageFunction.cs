/*
 * Crops an image, taken from either an agent document or a content-store media item, and saves the
 * result as a new agent document or as a new medium of a store. ExecuteAsync checks the arguments,
 * loads the source bytes and content type, and decodes the image. It then works out the crop
 * rectangle with TryResolveCropRect, crops, and stores the result on the path SavesToMedia picks,
 * returning either an indented JSON CropImageResultDto or an error. GetApprovalInfo uses the same
 * SavesToMedia rule, so approval is asked for only when a medium would be created. The parameter
 * schema marks nothing as required, so the exactly-one rules are checked at run time instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Imaging;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Ai.Functions
{
	public class CropImageFunction : BaseImageGenerationFunction
	{
		/// <summary>
		/// Used both to read source documents and to write cropped results when they go to the
		/// document store.
		/// </summary>
		private readonly IAgentDocumentRepository _documentRepository;
		/// <summary>
		/// Used only when passing it to AgentMediaUploads.UploadAsync on the media path.
		/// </summary>
		private readonly EditService _editService;

		public CropImageFunction(IAgentDocumentRepository documentRepository, ITraceLog traceLog, EditService editService) : base(traceLog)
		{
			_editService = editService;
			_documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
		}

		public override string FunctionName => "crop-image";
		public override string Description => "Crop an image (a media item of a content store, or an agent document) to a rectangular region. Result is saved to the agent document store by default, or as a new medium of the content store when saveToMedia is true (or a media folder is named). Cropping is deterministic and lossless (no AI).";
		/// <summary>
		/// This flag only says the tool can need approval; GetApprovalInfo decides for each call
		/// whether it actually does.
		/// </summary>
		public override bool RequiresApprovalInAutonomousMode => true;

		/// <summary>
		/// The required list is empty because "exactly one source" and "exactly one rect form"
		/// cannot be expressed here; ExecuteAsync and TryResolveCropRect enforce them and return
		/// readable errors.
		/// </summary>
		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context) =>
			Task.FromResult(new GptFunctionParameters
			{
				type = "object",
				properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
				{
					["store"] = new() { type = "string", description = "Exact content store identity of the media item(s) and of any new medium, as get-items reports it. Required whenever the call reads or makes a medium of a content store." },
					["documentId"] = new() { type = "string", description = "Source agent document GUID. Provide exactly one of documentId or mediaItemId." },
					["mediaItemId"] = new() { type = "string", description = "Source media item ID (in store). Provide exactly one of documentId or mediaItemId." },
					["x"] = new() { type = "integer", description = "Pixel rect: X coordinate (pixels from left). Use either pixel rect (x/y/width/height) or normalized rect (nx/ny/nWidth/nHeight)." },
					["y"] = new() { type = "integer", description = "Pixel rect: Y coordinate (pixels from top)." },
					["width"] = new() { type = "integer", description = "Pixel rect: width in pixels." },
					["height"] = new() { type = "integer", description = "Pixel rect: height in pixels." },
					["nx"] = new() { type = "number", description = "Normalized rect: X (0..1, fraction of source width)." },
					["ny"] = new() { type = "number", description = "Normalized rect: Y (0..1, fraction of source height)." },
					["nWidth"] = new() { type = "number", description = "Normalized rect: width (0..1)." },
					["nHeight"] = new() { type = "number", description = "Normalized rect: height (0..1)." },
					["targetFolderId"] = new() { type = "string", description = "Optional, and only for a store that keeps its media in folders: the media folder ID (in store) the result is saved in as a new medium; naming it implies saveToMedia. A store that keeps its media without folders takes none." },
					["saveToMedia"] = new() { type = "boolean", description = "Optional. true saves the result as a new medium of the store; otherwise it goes to the agent document store." },
					["outputName"] = new() { type = "string", description = "Optional. Base name (no extension) for the output. Defaults to '<sourceName>-cropped'." }
				},
				required = new List<string>()
			});

		public override Task SetToolCallDescriptionAsync(ExtendedToolCall extendedToolCall, bool isComplete, FunctionCallContext context)
		{
			// While arguments are still streaming they may not parse, so a null result must still
			// give a usable label.
			var a = ParseFunctionArgs<CropImageArgs>(extendedToolCall.Function.Arguments);
			// The size appears only for pixel rects; a normalized rect has no Width/Height and
			// gets the plain label.
			extendedToolCall.DisplayName = (a != null && a.Width.HasValue && a.Height.HasValue)
				? $"Crop image {a.Width}x{a.Height}"
				: "Crop image";
			return Task.CompletedTask;
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// Partial or empty arguments give null rather than an error, so nothing runs until the
			// call is complete.
			if (!isComplete) return null;
			if (string.IsNullOrWhiteSpace(args)) return null;

			var parsed = ParseFunctionArgs<CropImageArgs>(args);
			if (parsed == null) return new ToolCallResult { Error = "Invalid arguments." };

			var hasDoc = !string.IsNullOrWhiteSpace(parsed.DocumentId);
			var hasItem = !string.IsNullOrWhiteSpace(parsed.MediaItemId);
			// Equality rejects both cases at once, whether both ids are given or neither is.
			if (hasDoc == hasItem)
				return new ToolCallResult { Error = "Provide exactly one of documentId or mediaItemId." };

			// Resolve source
			byte[] sourceBytes;
			string sourceContentType;
			string sourceName;

			if (hasDoc)
			{
				if (context?.Agent == null || context.Agent.Id == Guid.Empty)
					return new ToolCallResult { Error = "Agent context is not available; cannot read agent document." };
				// The extension is stripped before parsing, so "<guid>.png" is accepted as well as
				// a bare GUID.
				if (!Guid.TryParse(Path.GetFileNameWithoutExtension(parsed.DocumentId) ?? parsed.DocumentId, out var docId))
					return new ToolCallResult { Error = $"documentId '{parsed.DocumentId}' is not a valid GUID." };

				var doc = await _documentRepository.GetDocumentByIdAsync(docId);
				if (doc == null) return new ToolCallResult { Error = "Document not found." };
				// A document is readable only by the agent that owns it, even when its id is
				// known.
				if (doc.AgentId != context.Agent.Id)
					return new ToolCallResult { Error = "Document does not belong to the current agent." };
				if (doc.FileContent == null || doc.FileContent.Length == 0)
					return new ToolCallResult { Error = "Document has no file content." };
				// The ContentType must begin with "image/" (case-insensitive); other file types
				// are refused before any decoding is attempted.
				if (string.IsNullOrEmpty(doc.ContentType) || !doc.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
					return new ToolCallResult { Error = $"Document content type '{doc.ContentType}' is not an image." };

				sourceBytes = doc.FileContent;
				sourceContentType = doc.ContentType;
				sourceName = Path.GetFileNameWithoutExtension(doc.FileName) ?? "image";
			}
			else
			{
				if (!MediaFunctionSupport.TryParseItemId(parsed.MediaItemId, out var itemId))
					return new ToolCallResult { Error = $"mediaItemId '{parsed.MediaItemId}' is not a valid item id." };

				// The item is looked up in the store named by the store argument; an unparsable id
				// has already been rejected above.
				var mediaItem = ContractAgentReads.ItemById(MediaFunctionSupport.StoreOf(parsed.Store), itemId);
				if (mediaItem == null) return new ToolCallResult { Error = "Source media item not found." };

				var source = ContractAgentMedia.OpenBinary(mediaItem);
				sourceBytes = GetImageDataFromMediaItem(source);
				if (sourceBytes == null || sourceBytes.Length == 0)
					return new ToolCallResult { Error = "Could not extract image data from source media item." };

				// A real MIME type is kept, but an empty one or the generic
				// application/octet-stream falls back to a guess from the file extension, which
				// the crop then uses to choose its output format.
				sourceContentType = !string.IsNullOrWhiteSpace(source.MimeType) && !string.Equals(source.MimeType, "application/octet-stream", StringComparison.OrdinalIgnoreCase)
					? source.MimeType
					: GuessContentTypeFromExtension(ContractAgentMedia.ExtensionOf(mediaItem, source));
				sourceName = mediaItem.Name;
			}

			// Crop
			byte[] outputBytes;
			string outputContentType;
			string outputExtension;
			int outputWidth;
			int outputHeight;
			int sourceWidth;
			int sourceHeight;

			try
			{
				// The decoded image is disposed at the end of this block, before any persistence
				// starts.
				using var decoded = DecodedImage.Decode(sourceBytes);
				sourceWidth = decoded.Width;
				sourceHeight = decoded.Height;

				// The rectangle can only be resolved after decoding, because normalized
				// coordinates and clamping both need the real pixel size.
				if (!TryResolveCropRect(parsed, sourceWidth, sourceHeight, out var rect, out var rectError))
					return new ToolCallResult { Error = rectError };

				(outputBytes, outputContentType, outputExtension) = decoded.Crop(rect, sourceContentType);
				// The reported size is that of the clamped rectangle, which can be smaller than
				// the size requested.
				outputWidth = rect.Width;
				outputHeight = rect.Height;
			}
			catch (Exception ex)
			{
				TraceLog.Error<CropImageFunction>("Failed to decode or crop image", ex);
				return new ToolCallResult { Error = $"Failed to decode or crop image: {ex.Message}" };
			}

			// With no outputName, a source named "photo" gives "photo-cropped", and the crop's
			// extension is appended later.
			var outputBaseName = !string.IsNullOrWhiteSpace(parsed.OutputName)
				? parsed.OutputName
				: $"{sourceName}-cropped";

			// Persist
			try
			{
				if (SavesToMedia(parsed))
				{
					AgentMediaPlace destination;
					// The user scope covers only destination resolution and the permission check;
					// the upload itself runs after the scope ends.
					using (ToolExecutionUserScope.Enter(context))
					{
						destination = AgentMediaPlace.Resolve(parsed.Store, parsed.TargetFolderId, "targetFolderId", null, null, out var resolveError);
						// An unknown store or an invalid folder is returned to the caller as the
						// resolver's own message.
						if (destination == null) return new ToolCallResult { Error = resolveError };
						if (!destination.MayCreate())
							return new ToolCallResult { Error = "You do not have permission to create media items in the target folder." };
					}
					var made = await AgentMediaUploads.UploadAsync(_editService, context, user, callId, destination,
						outputBaseName, outputBaseName + outputExtension, outputContentType, outputBytes, null, false);

					var result = new CropImageResultDto
					{
						Location = "media-library",
						MediaItemId = made.BracedId,
						Store = made.StoreId,
						ImageFieldValue = AgentMediaUploads.ImageFieldValue(made),
						ItemPath = made.Row?.AddressPath,
						FileName = (made.Row?.Name ?? outputBaseName) + outputExtension,
						ContentType = outputContentType,
						Width = outputWidth,
						Height = outputHeight,
						SourceWidth = sourceWidth,
						SourceHeight = sourceHeight
					};
					return new ToolCallResult { Json = JsonConvert.SerializeObject(result, Formatting.Indented) };
				}
				else
				{
					// The agent is checked again here because a media-item source never needed an
					// agent context to reach this point.
					if (context?.Agent == null || context.Agent.Id == Guid.Empty)
						return new ToolCallResult { Error = "Agent context is not available; cannot save to document store." };

					var fileName = outputBaseName + outputExtension;
					var newDoc = new AgentDocument
					{
						Id = Guid.NewGuid(),
						AgentId = context.Agent.Id,
						FileName = fileName,
						FileSize = outputBytes.Length,
						ContentType = outputContentType,
						FileContent = outputBytes,
						UploadedBy = user?.Name ?? "agent",
						UploadedDate = DateTime.UtcNow
					};
					// The id reported back comes from the document the repository returns, not
					// from the one built above.
					var added = await _documentRepository.AddDocumentAsync(newDoc);

					var result = new CropImageResultDto
					{
						Location = "document-store",
						DocumentId = added.Id.ToString(),
						FileName = fileName,
						ContentType = outputContentType,
						Width = outputWidth,
						Height = outputHeight,
						SourceWidth = sourceWidth,
						SourceHeight = sourceHeight
					};
					return new ToolCallResult { Json = JsonConvert.SerializeObject(result, Formatting.Indented) };
				}
			}
			catch (Exception ex)
			{
				TraceLog.Error<CropImageFunction>("Failed to persist cropped image", ex);
				return new ToolCallResult { Error = $"Failed to persist cropped image: {ex.Message}" };
			}
		}

		public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
		{
			// Approval cannot be judged before the full arguments exist, so the status stays
			// pending until then.
			if (!isComplete)
				return new ApprovalInfo { Status = ApprovalStatus.Pending, Summary = "Awaiting complete arguments to evaluate crop-image approval." };

			var parsed = ParseFunctionArgs<CropImageArgs>(args);
			// Unparsable arguments and document-store output both skip approval, since only
			// creating a medium needs it.
			if (parsed == null || !SavesToMedia(parsed))
				return new ApprovalInfo { Status = ApprovalStatus.NotRequired };

			var place = AgentMediaPlace.Resolve(parsed.Store, parsed.TargetFolderId, "targetFolderId", null, null, out var error);
			// A failed resolve needs no approval because ExecuteAsync will stop on the same error;
			// the message is passed on as the summary.
			if (place == null) return new ApprovalInfo { Status = ApprovalStatus.NotRequired, Summary = error };
			var summary = place.Description;
			return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = $"This will create a new media item with the cropped image in {summary}.", RiskLevel = "low", AllowableScope = place?.AllowableScope };
		}

		/// <summary>
		/// Naming a targetFolderId is enough by itself, so saveToMedia=false together with a folder
		/// still saves to media.
		/// </summary>
		private static bool SavesToMedia(CropImageArgs args) => (args.SaveToMedia ?? false) || !string.IsNullOrWhiteSpace(args.TargetFolderId);

		/// <summary>
		/// Returns false with a message for conflicting, missing, or empty rects; otherwise it
		/// returns a rectangle clipped to the source image.
		/// </summary>
		private static bool TryResolveCropRect(CropImageArgs args, int srcWidth, int srcHeight, out Rectangle rect, out string error)
		{
			rect = Rectangle.Empty;
			error = null;

			// All four values of a form must be present, so a partial set counts as if that form
			// were absent.
			var hasPixelRect = args.X.HasValue && args.Y.HasValue && args.Width.HasValue && args.Height.HasValue;
			var hasNormRect = args.Nx.HasValue && args.Ny.HasValue && args.NWidth.HasValue && args.NHeight.HasValue;

			// Some runtimes serialize omitted double/int properties using a default
			// value instead of leaving them null. Treat such all-default blocks as
			// absent so a pixel-rect call does not look like conflicting rect inputs.
			if (hasPixelRect && args.Width.Value > 0 && args.Height.Value > 0 && hasNormRect &&
				args.Nx.Value == 0 && args.Ny.Value == 0 && args.NWidth.Value == 0 && args.NHeight.Value == 0)
			{
				hasNormRect = false;
			}

			// This is the mirror case: an all-zero pixel block next to a normalized rect with real
			// size is ignored.
			if (hasNormRect && args.NWidth.Value > 0 && args.NHeight.Value > 0 && hasPixelRect &&
				args.X.Value == 0 && args.Y.Value == 0 && args.Width.Value == 0 && args.Height.Value == 0)
			{
				hasPixelRect = false;
			}

			if (hasPixelRect && hasNormRect)
			{
				error = "Provide either pixel rect (x/y/width/height) or normalized rect (nx/ny/nWidth/nHeight), not both.";
				return false;
			}

			if (!hasPixelRect && !hasNormRect)
			{
				error = "Crop rect required: provide x/y/width/height or nx/ny/nWidth/nHeight.";
				return false;
			}

			int x, y, w, h;
			if (hasPixelRect)
			{
				x = args.X.Value;
				y = args.Y.Value;
				w = args.Width.Value;
				h = args.Height.Value;
			}
			else
			{
				if (args.NWidth.Value <= 0 || args.NHeight.Value <= 0)
				{
					error = "Normalized width/height must be > 0.";
					return false;
				}
				// Math.Round uses round-half-to-even by default, so nWidth 0.5 on a width of 801
				// gives 400.5, which becomes 400; nx 0.25 on 801 gives 200.25, which becomes 200.
				x = (int)Math.Round(args.Nx.Value * srcWidth);
				y = (int)Math.Round(args.Ny.Value * srcHeight);
				w = (int)Math.Round(args.NWidth.Value * srcWidth);
				h = (int)Math.Round(args.NHeight.Value * srcHeight);
			}

			// This also catches tiny normalized sizes that round to zero, for example 0.001 × 300
			// = 0.3, which becomes 0.
			if (w <= 0 || h <= 0)
			{
				error = "Crop width and height must be > 0.";
				return false;
			}

			// Clamp to image bounds
			var clampedX = Math.Max(0, Math.Min(x, srcWidth - 1));
			var clampedY = Math.Max(0, Math.Min(y, srcHeight - 1));
			var clampedW = Math.Min(w, srcWidth - clampedX);
			var clampedH = Math.Min(h, srcHeight - clampedY);

			if (clampedW <= 0 || clampedH <= 0)
			{
				error = "Crop rect lies outside the source image bounds.";
				return false;
			}

			rect = new Rectangle(clampedX, clampedY, clampedW, clampedH);
			return true;
		}

		/// <summary>
		/// Read failures are logged and turned into null, which the caller reports as "could not
		/// extract image data".
		/// </summary>
		private byte[] GetImageDataFromMediaItem(ContentMediaBinary binary)
		{
			try
			{
				return ContractAgentMedia.ReadAll(binary);
			}
			catch (Exception ex)
			{
				TraceLog.Error<CropImageFunction>("Error extracting image data from media item", ex);
				return null;
			}
		}

		private static string GuessContentTypeFromExtension(string extension)
		{
			// Leading and trailing dots are trimmed and case is ignored, so ".JPG" maps to
			// image/jpeg; any unknown or missing extension falls back to image/png.
			return (extension ?? string.Empty).Trim('.').ToLowerInvariant() switch
			{
				"jpg" or "jpeg" => "image/jpeg",
				"png" => "image/png",
				"gif" => "image/gif",
				"webp" => "image/webp",
				"bmp" => "image/bmp",
				_ => "image/png"
			};
		}

		[Ixrovik.PreserveNames]
		public class CropImageArgs
		{
			[JsonProperty("store")] public string Store { get; set; }
			[JsonProperty("documentId")] public string DocumentId { get; set; }
			[JsonProperty("mediaItemId")] public string MediaItemId { get; set; }
			[JsonProperty("x")] public int? X { get; set; }
			[JsonProperty("y")] public int? Y { get; set; }
			[JsonProperty("width")] public int? Width { get; set; }
			[JsonProperty("height")] public int? Height { get; set; }
			[JsonProperty("nx")] public double? Nx { get; set; }
			[JsonProperty("ny")] public double? Ny { get; set; }
			[JsonProperty("nWidth")] public double? NWidth { get; set; }
			[JsonProperty("nHeight")] public double? NHeight { get; set; }
			[JsonProperty("targetFolderId")] public string TargetFolderId { get; set; }
			[JsonProperty("saveToMedia")] public bool? SaveToMedia { get; set; }
			[JsonProperty("outputName")] public string OutputName { get; set; }
		}

		[Ixrovik.PreserveNames]
		public class CropImageResultDto
		{
			public string Location { get; set; }
			public string MediaItemId { get; set; }
			public string Store { get; set; }
			public string ImageFieldValue { get; set; }
			public string ItemPath { get; set; }
			public string DocumentId { get; set; }
			public string FileName { get; set; }
			public string ContentType { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
			public int SourceWidth { get; set; }
			public int SourceHeight { get; set; }
		}
	}
}
