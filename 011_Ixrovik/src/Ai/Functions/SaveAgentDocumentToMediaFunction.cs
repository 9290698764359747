/*
 * Copies a document from the current agent's document store into a content store as a new media
 * item. ExecuteAsync validates the arguments, loads the document and checks that it belongs to the
 * calling agent and has bytes. It then derives the item name, file extension and MIME type. Inside
 * a user scope taken from the call context, it resolves the target store and folder and checks
 * create permission. It uploads through AgentMediaUploads and returns indented JSON describing the
 * new item. GetApprovalInfo resolves the same target to build the approval prompt. Streaming
 * execution is off, and approval is required in autonomous mode.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// AI function that saves a document from the agent's document store as a
    /// new medium of a content store. Use to promote uploads, AI-generated
    /// artifacts, or PDF-extracted images into a reusable media item. The save
    /// goes through the AgentMediaUploads pipeline.
    /// </summary>
    public class SaveAgentDocumentToMediaFunction : BaseAgentFunction
    {
        /// <summary>
        /// This repository is the only source of the document's bytes, name, content type and
        /// owning agent.
        /// </summary>
        private readonly IAgentDocumentRepository _documentRepository;
        /// <summary>
        /// This service is not used directly here; it is passed through to
        /// AgentMediaUploads.UploadAsync.
        /// </summary>
        private readonly EditService _editService;

        public SaveAgentDocumentToMediaFunction(
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog,
            EditService editService)
            : base(traceLog)
        {
            _editService = editService;
            // A null document repository fails at construction with ArgumentNullException.
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
        }

        public override string FunctionName => "save-agent-document-to-media";
        public override string Description =>
            "Saves a document from the current agent's document store as a new medium of a content store. Use to promote uploads, AI-generated artifacts, or PDF-extracted images from the agent document store into a reusable media item. Agent document IDs are not content item or media ids.";
        public override string DefaultFolderName => "Research";
        public override bool AllowStreamingExecution => false;
        public override bool RequiresApprovalInAutonomousMode => true;

        /// <summary>
        /// The schema marks only documentId and store as required. Whether targetFolderId is needed
        /// depends on the store and is decided by AgentMediaPlace.Resolve, not by the schema.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    ["documentId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. GUID of the agent document to save. This is not a content item or media id."
                    },
                    ["targetFolderId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required on a store that keeps its media in folders: the ID of the media folder (in store) the new medium is created in (get-items lists them). A store that keeps its media without folders takes none."
                    },
                    ["store"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Exact content store identity the new medium is made in, as get-items reports it."
                    },
                    ["itemName"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Override the media item name (without extension). Defaults to the document's file name."
                    }
                },
                required = new System.Collections.Generic.List<string> { "documentId", "store" }
            });
        }

        /// <summary>
        /// Incomplete or empty arguments return null, meaning no result yet. The later checks
        /// return readable errors instead.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, User? user = null)
        {
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return null;

            var parsedArgs = ParseFunctionArgs<SaveAgentDocumentToMediaArgs>(args);
            if (parsedArgs == null)
                return new ToolCallResult { Error = "Invalid arguments." };

            if (string.IsNullOrWhiteSpace(parsedArgs.DocumentId))
                return new ToolCallResult { Error = "documentId is required." };

            // An agent with a real id is required, because the ownership check below compares the
            // document's AgentId against it.
            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
                return new ToolCallResult { Error = "Agent context is not available; cannot save document." };

            // For example, a documentId of "abc" fails here and the error quotes the bad value
            // back to the model.
            if (!Guid.TryParse(parsedArgs.DocumentId, out var documentId))
                return new ToolCallResult { Error = $"documentId '{parsedArgs.DocumentId}' is not a valid GUID." };

            try
            {
                var document = await _documentRepository.GetDocumentByIdAsync(documentId);
                if (document == null)
                    return new ToolCallResult { Error = "Document not found." };

                // An agent may only promote documents from its own store, even when it knows
                // another agent's document GUID.
                if (document.AgentId != context.Agent.Id)
                    return new ToolCallResult { Error = "Document does not belong to the current agent." };

                // A document with null or zero-length content is rejected before any store or
                // folder is resolved.
                if (document.FileContent == null || document.FileContent.Length == 0)
                    return new ToolCallResult { Error = "Document has no file content." };

                // The base name is the itemName override used as given, or else the file name
                // without its extension. A null FileName falls back to "document". For example,
                // "report.final.pdf" gives the base name "report.final".
                var baseName = !string.IsNullOrWhiteSpace(parsedArgs.ItemName)
                    ? parsedArgs.ItemName!
                    : System.IO.Path.GetFileNameWithoutExtension(document.FileName ?? "document");
                // GetExtension returns null or empty for a null name or a name with no extension.
                // In that case the extension is guessed from the content type: a file named "scan"
                // with "image/png" gets ".png", and an unknown type leaves the extension empty.
                var ext = System.IO.Path.GetExtension(document.FileName);
                if (string.IsNullOrWhiteSpace(ext))
                    ext = GuessExtensionFromContentType(document.ContentType);
                // The MIME type falls back to application/octet-stream only for the upload. The
                // extension guess and the image check below still use the document's original
                // ContentType.
                var mimeType = string.IsNullOrWhiteSpace(document.ContentType)
                    ? "application/octet-stream"
                    : document.ContentType;

                AgentMediaPlace place;
                // Resolution and the permission check run inside the scope entered from the
                // context. The using block disposes that scope before the upload, including on the
                // early error returns.
                using (ToolExecutionUserScope.Enter(context))
                {
                    // On failure, Resolve returns null and sets whereError, which is passed to the
                    // model unchanged as the tool error.
                    place = AgentMediaPlace.Resolve(parsedArgs.Store, parsedArgs.TargetFolderId, "targetFolderId",
                        null, null, out var whereError);
                    if (place == null)
                        return new ToolCallResult { Error = whereError! };

                    // Permission is checked on the resolved place before any bytes are uploaded,
                    // so a refused target creates nothing.
                    if (!place.MayCreate())
                        return new ToolCallResult { Error = "You do not have permission to create media items in the target folder." };
                }

                // The item is named baseName while the uploaded file name is baseName plus the
                // extension. With no extension, both are the same string.
                var path = await AgentMediaUploads.UploadAsync(
                    _editService, context, user, callId, place, baseName, baseName + ext, mimeType, document.FileContent, null, false);

                // The name of the created row is preferred because the upload may not keep the
                // requested name. If there is no row, the requested base name is used.
                var itemName = path.Row?.Name ?? baseName;
                // ImageFieldValue is filled only for content types starting with "image/",
                // compared case-insensitively. TargetFolderId is braced when the place has a
                // folder and null for a store without folders.
                var result = new SaveAgentDocumentToMediaResultDto
                {
                    DocumentId = document.Id.ToString(),
                    MediaItemId = path.BracedId,
                    Store = path.StoreId,
                    ImageFieldValue = (document.ContentType ?? string.Empty)
                        .StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        ? AgentMediaUploads.ImageFieldValue(path)
                        : null,
                    ItemPath = path.Row?.AddressPath,
                    ItemName = itemName,
                    FileName = string.IsNullOrWhiteSpace(ext) ? itemName : itemName + ext,
                    ContentType = document.ContentType,
                    FileSize = document.FileSize,

                    TargetFolderId = place.FolderId.HasValue
                        ? ContentIdFormat.Braced(place.FolderId.Value)
                        : null,
                    TargetFolderPath = place.FolderPath
                };

                // The result is indented JSON with no Message set, so the model reads the new
                // item's details straight from the JSON.
                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                // Failures in loading, resolving, permission checking or uploading all end here,
                // are logged, and return the exception message as the error.
                TraceLog.Error<SaveAgentDocumentToMediaFunction>("Error saving agent document to media library", ex);
                return new ToolCallResult { Error = "Failed to save agent document to media library: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns Pending while the arguments stream. Unparseable arguments or an exception still
        /// require medium-risk approval. A target that cannot be resolved gives NotRequired with
        /// the resolution error as the summary, so no approval is requested for it. Unlike
        /// ExecuteAsync, this resolution runs outside the user scope.
        /// </summary>
        public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
        {
            if (!isComplete)
            {
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Pending,
                    Summary = "Awaiting complete arguments to evaluate save-agent-document-to-media approval."
                };
            }

            try
            {
                var parsed = ParseFunctionArgs<SaveAgentDocumentToMediaArgs>(args);
                if (parsed == null)
                    return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will create a media item from an agent document.", RiskLevel = "medium" };

                var place = AgentMediaPlace.Resolve(parsed.Store, parsed.TargetFolderId, "targetFolderId",
                    null, null, out var whereError);
                if (place == null)
                    return new ApprovalInfo { Status = ApprovalStatus.NotRequired, Summary = whereError! };

                // The place's Description names the target in the approval summary, and its
                // AllowableScope is handed to the approval so it can cover more than this one
                // call.
                var location = place.Description;
                return new ApprovalInfo
                {
                    Status = ApprovalStatus.Required,
                    Summary = $"This will save an agent document as a new media item in {location}.",
                    RiskLevel = "medium",
                    AllowableScope = place?.AllowableScope
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<SaveAgentDocumentToMediaFunction>("Error evaluating approval for save-agent-document-to-media", ex);
                return new ApprovalInfo { Status = ApprovalStatus.Required, Summary = "This will create a media item from an agent document.", RiskLevel = "medium" };
            }
        }

        /// <summary>
        /// The display name is fixed and does not depend on the arguments or on whether they are
        /// complete.
        /// </summary>
        public override Task SetToolCallDescriptionAsync(Clients.ExtendedToolCall extendedToolCall, bool isComplete, Clients.FunctionCallContext context)
        {
            extendedToolCall.DisplayName = "Save agent document to media";
            return Task.CompletedTask;
        }

        /// <summary>
        /// The content type is matched case-insensitively but must match exactly. A value with
        /// parameters, such as "text/plain; charset=utf-8", falls to the default, and null is
        /// treated as an empty string.
        /// </summary>
        private static string GuessExtensionFromContentType(string contentType)
        {
            switch ((contentType ?? string.Empty).ToLowerInvariant())
            {
                case "application/pdf":
                case "application/x-pdf":
                    return ".pdf";
                case "image/png":
                    return ".png";
                case "image/jpeg":
                    return ".jpg";
                case "image/gif":
                    return ".gif";
                case "image/webp":
                    return ".webp";
                case "image/svg+xml":
                    return ".svg";
                case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
                    return ".docx";
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    return ".xlsx";
                case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
                    return ".pptx";
                case "text/plain":
                    return ".txt";
                case "text/csv":
                    return ".csv";
                case "application/json":
                    return ".json";
                case "application/xml":
                case "text/xml":
                    return ".xml";
                default:
                    // An empty extension means the item's file name is saved without one.
                    return string.Empty;
            }
        }

        /// <summary>
        /// These are the raw arguments from the model. Every field may be null, and presence and
        /// format are checked in ExecuteAsync.
        /// </summary>
        [PreserveNames]
        public class SaveAgentDocumentToMediaArgs
        {
            public string? DocumentId { get; set; }
            public string? TargetFolderId { get; set; }
            public string? ItemName { get; set; }
            public string? Store { get; set; }
        }

        /// <summary>
        /// This is the shape of the JSON returned to the model. FileSize is copied from the
        /// document record rather than counted from the uploaded bytes.
        /// </summary>
        [PreserveNames]
        public class SaveAgentDocumentToMediaResultDto
        {
            public string? DocumentId { get; set; }
            /// <summary>Braced id of the new media item.</summary>
            public string? MediaItemId { get; set; }
            public string? Store { get; set; }
            public string? ImageFieldValue { get; set; }
            public string? ItemPath { get; set; }
            public string? ItemName { get; set; }
            public string? FileName { get; set; }
            public string? ContentType { get; set; }
            public long FileSize { get; set; }

            public string? TargetFolderId { get; set; }
            public string? TargetFolderPath { get; set; }
        }
    }
}
