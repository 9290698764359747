/*
 * Copies a media item's binary into the agent's document store so the file can be used on later
 * turns. ExecuteAsync parses the JSON arguments and resolves the media item, either directly or
 * through a field on a content item. It then reads the whole blob, builds a file name and MIME
 * type, attempts text extraction and saves an AgentDocument through the repository. The returned
 * JSON reports the new document ID and whether the file is treated as an inline image, an inline
 * PDF or extracted text. Failures come back as ToolCallResult errors, while incomplete or
 * unparseable arguments yield null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Content.Contracts;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
	public class AttachMediaItemFunction : BaseAgentFunction
	{
		private readonly IAgentDocumentRepository _documentRepository;
		private readonly IDocumentTextExtractor _textExtractor;

		public AttachMediaItemFunction(
			IAgentDocumentRepository documentRepository,
			IDocumentTextExtractor textExtractor,
			ITraceLog traceLog) : base(traceLog)
		{
			_documentRepository = documentRepository;
			_textExtractor = textExtractor;
		}

		public override string FunctionName => "attach-media-item";
		public override string Description => "Attaches a media item (PDF, image, docx, xlsx, or other file) to this agent's documents. This tool expects a content item or media id or path, not an uploaded agent document ID. On the next turn the file is available to the AI: PDFs and images are sent inline, other file types can be read with read-agent-document or searched with grep-agent-document.";

		public override string DefaultFolderName => "Research";

		public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
		{
			// Only itemId, store and language are required. ComponentId in the argument class has
			// no declared parameter here, although GetMediaItem falls back to it when itemId is
			// empty.
			return Task.FromResult(new GptFunctionParameters
			{
				properties = new Dictionary<string, GptFunctionParameter>
				{
					{ "itemId", new GptFunctionParameter { type = "string", description = "The ID or path of a media item directly, or of a content item whose field references a media item. Do not pass an uploaded agent document ID here." } },
					{ "store", new GptFunctionParameter { type = "string", description = "Exact content store identity of the media item(s) and of any new medium, as get-items reports it. Required whenever the call reads or makes a medium of a content store." } },
					{ "field", new GptFunctionParameter { type = "string", description = "Optional. Name or ID of the field on itemId that holds the media reference. Omit if itemId is the media item itself." } },
					{ "language", new GptFunctionParameter { type = "string", description = "Required. Item language (e.g. 'en')."} },
					{ "version", new GptFunctionParameter { type = "integer", description = "Optional. Item version (0 for latest)." } }
				},
				required = new List<string> { "itemId", "store", "language" }
			});
		}

		public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
		{
			// While the call is incomplete, or when args are blank or fail to parse, null is
			// returned rather than an error result.
			if(!isComplete) return null;
			if(String.IsNullOrWhiteSpace(args)) return null;

			var functionArgs = ParseFunctionArgs<AttachMediaItemArgs>(args);
			if(functionArgs == null) return null;

			// The saved document is keyed by the agent's Id, so a missing agent or Guid.Empty is
			// refused before any media lookup.
			if(context?.Agent == null || context.Agent.Id == Guid.Empty)
			{
				return new ToolCallResult { Error = "Agent context is not available; cannot attach media." };
			}

			ContentPathRefusal refusal;
			var mediaItem = GetMediaItem(functionArgs, out refusal);
			if(mediaItem == null)
			{
				return new ToolCallResult
				{
					Error = (refusal == null ? String.Empty : "(" + refusal.Message + ") ")
						+ "Media item not found. attach-media-item expects a media or content item ID or path, not an uploaded agent document ID. For uploaded documents, use read-agent-document, grep-agent-document, extract-pdf-images, or save-agent-document-to-media with documentId."
				};
			}

			try
			{
				var blobStream = ContractAgentMedia.OpenBinary(mediaItem);
				if(blobStream == null)
				{
					return new ToolCallResult { Error = "Media item has no underlying blob stream." };
				}

				// The whole blob is held in memory, and this one array is both passed to the
				// extractor and stored as FileContent.
				byte[] fileContent = ContractAgentMedia.ReadAll(blobStream);
				if(fileContent == null || fileContent.Length == 0)
				{
					return new ToolCallResult { Error = "Media item blob is empty." };
				}

				// The extension is expected without a leading dot, matching the cases in
				// GuessMimeTypeFromExtension. An item named "Report" with extension "pdf" becomes
				// "Report.pdf", and with no extension the bare item name is used.
				var extension = ContractAgentMedia.ExtensionOf(mediaItem, blobStream) ?? String.Empty;
				var fileName = String.IsNullOrWhiteSpace(extension)
					? mediaItem.Name
					: $"{mediaItem.Name}.{extension}";
				// The blob's own MIME type wins, and the extension map is only a fallback.
				var contentType = !String.IsNullOrWhiteSpace(blobStream.MimeType)
					? blobStream.MimeType
					: GuessMimeTypeFromExtension(extension);

				string extractedText = null;
				// If extraction throws, a warning is logged and ExtractedText stays null, so the
				// document is still saved.
				try
				{
					extractedText = await _textExtractor.ExtractTextAsync(fileContent, contentType, fileName);
				}
				catch(Exception ex)
				{
					TraceLog.Warn<AttachMediaItemFunction>($"Text extraction failed for {fileName}: {ex.Message}");
				}

				var document = new AgentDocument
				{
					Id = Guid.NewGuid(),
					AgentId = context.Agent.Id,
					FileName = fileName,
					FileSize = fileContent.Length,
					ContentType = contentType,
					FileContent = fileContent,
					ExtractedText = extractedText,
					UploadedBy = user?.Name ?? context.Agent.UserDisplayName ?? "agent",
					UploadedDate = DateTime.UtcNow
				};

				await _documentRepository.AddDocumentAsync(document);

				// This is worked out from the final content type and file name, the same values
				// stored on the document.
				var inlineBehavior = DetermineInlineBehavior(contentType, fileName);

				var result = new AttachMediaItemResultDto
				{
					DocumentId = document.Id.ToString(),
					ItemId = ContentIdFormat.Braced(mediaItem.Id),
					ItemName = mediaItem.Name,
					ItemPath = mediaItem.Path,
					FileName = fileName,
					ContentType = contentType,
					FileSize = document.FileSize,
					ExtractedTextLength = extractedText?.Length ?? 0,
					InlineBehavior = inlineBehavior
				};

				return new ToolCallResult
				{
					Json = JsonConvert.SerializeObject(result, Formatting.Indented)
				};
			}
			catch(Exception ex)
			{
				TraceLog.Error<AttachMediaItemFunction>("Error attaching media item", ex);
				return new ToolCallResult { Error = $"Failed to attach media item: {ex.Message}" };
			}
		}

		private static AgentItemRow GetMediaItem(AttachMediaItemArgs args, out ContentPathRefusal refusal)
		{
			// ItemId takes precedence, and ComponentId is used only when ItemId is null or empty.
			var identifier = !String.IsNullOrEmpty(args.ItemId) ? args.ItemId : args.ComponentId;
			return MediaFunctionSupport.ResolveMediaItem(
				args.Store, identifier, args.Language,
				(args.Version ?? 0) > 0 ? args.Version : null, args.Field, out refusal);
		}

		/// <summary>
		/// The image test runs first, so an image content type wins even for a name ending in .pdf,
		/// and image/svg+xml counts as inline-image. Path.GetExtension keeps the dot, hence ".png"
		/// rather than "png". Anything else, such as a docx, falls to "text-extract".
		/// </summary>
		private static string DetermineInlineBehavior(string contentType, string fileName)
		{
			var ct = contentType?.ToLowerInvariant() ?? String.Empty;
			var ext = System.IO.Path.GetExtension(fileName ?? String.Empty).ToLowerInvariant();

			if(ct.StartsWith("image/") || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp")
				return "inline-image";

			if(ct == "application/pdf" || ct == "application/x-pdf" || ext == ".pdf")
				return "inline-pdf";

			return "text-extract";
		}

		/// <summary>
		/// Matching is exact and case-sensitive on the bare extension, so "PDF" or ".pdf" yields
		/// application/octet-stream.
		/// </summary>
		private static string GuessMimeTypeFromExtension(string extension)
		{
			switch(extension)
			{
				case "pdf": return "application/pdf";
				case "png": return "image/png";
				case "jpg":
				case "jpeg": return "image/jpeg";
				case "gif": return "image/gif";
				case "webp": return "image/webp";
				case "svg": return "image/svg+xml";
				case "docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
				case "xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
				case "pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
				case "txt": return "text/plain";
				case "csv": return "text/csv";
				case "json": return "application/json";
				case "xml": return "application/xml";
				default: return "application/octet-stream";
			}
		}

		/// <summary>
		/// ParseFunctionArgs fills this from the tool call's JSON argument string.
		/// </summary>
		public class AttachMediaItemArgs
		{
			public string ItemId { get; set; }
			public string ComponentId { get; set; }
			public string Field { get; set; }
			public string Language { get; set; }
			public int? Version { get; set; }
			public string Store { get; set; }
		}

		/// <summary>
		/// This object is serialized with indentation as the tool's JSON result, so its property
		/// names define the response shape.
		/// </summary>
		[PreserveNames]
		public class AttachMediaItemResultDto
		{
			public string DocumentId { get; set; }
			public string ItemId { get; set; }
			public string ItemName { get; set; }
			public string ItemPath { get; set; }
			public string FileName { get; set; }
			public string ContentType { get; set; }
			public long FileSize { get; set; }
			public int ExtractedTextLength { get; set; }
			public string InlineBehavior { get; set; }
		}
	}
}
