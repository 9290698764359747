/*
 * Serves an agent tool that copies a task attachment into the calling agent's document store, or
 * reports which attachments exist when it cannot pick one. ExecuteAsync requires an agent and an
 * associated task, resolves the task id, and selects the attachment by attachmentId, then by exact
 * file name, then by a unique file-name substring, all case-insensitive. Every lookup goes through
 * ITaskService with the resolved username and role names. Without a single choice it returns JSON
 * with status needs-selection, ambiguous or not-found; otherwise it extracts text, stores a new
 * AgentDocument and returns status ok.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Loads a task attachment into the agent's own document store and returns
/// metadata about how the file will appear in subsequent turns. Images and PDFs
/// are sent inline; other file types (e.g. .docx, .xlsx) can be read with
/// <c>read-agent-document</c> once loaded.
/// </summary>
public class ReadTaskAttachmentFunction : BaseAgentFunction
{
    /// <summary>
    /// Provides lookup and access-checked download of attachments; every call passes the resolved
    /// username and roles.
    /// </summary>
    private readonly ITaskService _taskService;
    /// <summary>
    /// Produces the text stored with the document; its failures are logged and do not stop the
    /// load.
    /// </summary>
    private readonly IDocumentTextExtractor _textExtractor;
    /// <summary>
    /// Receives the new AgentDocument; nothing here reads it back.
    /// </summary>
    private readonly IAgentDocumentRepository _documentRepository;

    public ReadTaskAttachmentFunction(
        ITraceLog traceLog,
        ITaskService taskService,
        IDocumentTextExtractor textExtractor,
        IAgentDocumentRepository documentRepository)
        : base(traceLog)
    {
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
    }

    public override string FunctionName => "read-task-attachment";

    public override string Description =>
        "Loads a task attachment into this agent's document store. Provide attachmentId, or fileName (optionally with taskId). "
        + "If no selector is provided, returns attachment metadata for the task. After this call the file is available "
        + "on the next turn: PDFs and images are sent inline, other file types can be read with read-agent-document.";

    public override string DefaultFolderName => "Collaboration";

    /// <summary>
    /// No property is marked required, because calling with no selector is a valid way to list
    /// attachments.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["taskId"] = new()
                {
                    type = "string",
                    description = "Optional task ID (GUID). Defaults to the current task from agent context when available."
                },
                ["attachmentId"] = new()
                {
                    type = "string",
                    description = "Optional attachment ID (GUID). Preferred when known."
                },
                ["fileName"] = new()
                {
                    type = "string",
                    description = "Optional attachment file name (case-insensitive). Used when attachmentId is not provided."
                }
            }
        });
    }

    /// <summary>
    /// Returns null while isComplete is false. Validation failures return ErrorResult, missing file
    /// content or a thrown exception returns a ToolCallResult with Error set, and selection
    /// outcomes return JSON.
    /// </summary>
    public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User? user = null)
    {
        if (!isComplete) return null;

        // The agent id becomes the AgentId of the stored document, so an empty id is rejected up
        // front.
        if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            return ErrorResult("Agent context is not available; cannot load attachment.", isComplete);

        // The associated task is required even when a taskId argument is supplied.
        var associatedTaskId = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context);
        if (!associatedTaskId.HasValue)
            return ErrorResult("This tool is only available to agents associated with a task.", isComplete);

        // Blank arguments become an Args with every field null, which leads to the metadata
        // listing for the associated task.
        var parsed = string.IsNullOrWhiteSpace(args)
            ? new Args()
            : ParseFunctionArgs<Args>(args);
        if (parsed == null)
            return ErrorResult("Invalid arguments", isComplete);

        // Username and role names are passed to every task service call, which decides what the
        // caller may see.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        // taskId is never null past this point, because a missing or non-GUID argument falls back
        // to the associated task checked above.
        var taskId = ResolveTaskId(parsed.TaskId, associatedTaskId);
        if (!string.IsNullOrWhiteSpace(parsed.TaskId) && !taskId.HasValue)
            return ErrorResult("taskId must be a GUID", isComplete);

        Guid? attachmentId = null;
        if (!string.IsNullOrWhiteSpace(parsed.AttachmentId))
        {
            // Unlike taskId, a malformed attachmentId is an error rather than a fallback.
            if (!Guid.TryParse(parsed.AttachmentId, out var parsedAttachmentId))
                return ErrorResult("attachmentId must be a GUID", isComplete);
            attachmentId = parsedAttachmentId;
        }

        try
        {
            if (!attachmentId.HasValue && string.IsNullOrWhiteSpace(parsed.FileName) && !taskId.HasValue)
                return ErrorResult("Provide attachmentId, or fileName + taskId (or taskId in agent context).", isComplete);

            TaskAttachment? attachment = null;

            // attachmentId takes precedence over fileName; any fileName given alongside it is
            // ignored.
            if (attachmentId.HasValue)
            {
                attachment = await _taskService.GetAttachmentForDownloadAsync(attachmentId.Value, username, roleNames);
                if (attachment == null)
                    return ErrorResult("Attachment not found or access denied.", isComplete);

                // Since taskId is the argument or else the associated task, an attachment from any
                // other task is refused even without a taskId argument.
                if (taskId.HasValue && attachment.TaskId != taskId.Value)
                    return ErrorResult("attachmentId does not belong to the provided taskId.", isComplete);
            }
            else
            {
                if (!taskId.HasValue)
                    return ErrorResult("taskId is required when attachmentId is not provided.", isComplete);

                // A null list from the service is treated as no attachments.
                var attachments = await _taskService.GetAttachmentsAsync(taskId.Value, username, roleNames)
                                  ?? new List<TaskAttachment>();

                // Reached only when neither attachmentId nor fileName was given; the reason text
                // distinguishes a task with no attachments from one that has some.
                if (string.IsNullOrWhiteSpace(parsed.FileName))
                {
                    // No selector: return metadata only so the agent can pick which attachment to load.
                    var metadataOnly = new ReadAttachmentResultDto
                    {
                        Status = "needs-selection",
                        TaskId = taskId.Value,
                        AttachmentCount = attachments.Count,
                        Attachments = attachments.Select(ToAttachmentMetadata).ToList(),
                        Reason = attachments.Count == 0
                            ? "No attachments found for this task."
                            : "Provide attachmentId or fileName to load a specific attachment into the agent document store."
                    };
                    return new ToolCallResult { Json = JsonConvert.SerializeObject(metadataOnly, Formatting.Indented) };
                }

                // Matching uses the trimmed name, and attachments with blank names never match in
                // either pass.
                var requestedFileName = parsed.FileName.Trim();
                var exactMatches = attachments
                    .Where(a => !string.IsNullOrWhiteSpace(a.FileName) && a.FileName.Equals(requestedFileName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Two or more exact matches return the candidates as matches instead of guessing.
                if (exactMatches.Count > 1)
                {
                    var ambiguous = new ReadAttachmentResultDto
                    {
                        Status = "ambiguous",
                        TaskId = taskId.Value,
                        FileName = requestedFileName,
                        Reason = "Multiple attachments have the same file name. Use attachmentId.",
                        Matches = exactMatches.Select(ToAttachmentMetadata).ToList()
                    };
                    return new ToolCallResult { Json = JsonConvert.SerializeObject(ambiguous, Formatting.Indented) };
                }

                // An exact match wins over substring matches: with report.pdf and report-old.pdf
                // attached, fileName report.pdf loads report.pdf. The match is loaded through the
                // same access-checked download call used for attachmentId.
                if (exactMatches.Count == 1)
                {
                    attachment = await _taskService.GetAttachmentForDownloadAsync(exactMatches[0].AttachmentId, username, roleNames);
                }
                else
                {
                    // Tried only when no exact match exists; for example, fileName budget finds
                    // Q3-Budget.xlsx in any letter case.
                    var partialMatches = attachments
                        .Where(a => !string.IsNullOrWhiteSpace(a.FileName)
                                    && a.FileName.IndexOf(requestedFileName, StringComparison.OrdinalIgnoreCase) >= 0)
                        .ToList();

                    if (partialMatches.Count > 1)
                    {
                        var ambiguous = new ReadAttachmentResultDto
                        {
                            Status = "ambiguous",
                            TaskId = taskId.Value,
                            FileName = requestedFileName,
                            Reason = "Multiple attachments partially match the provided fileName. Use attachmentId or a more specific fileName.",
                            Matches = partialMatches.Select(ToAttachmentMetadata).ToList()
                        };
                        return new ToolCallResult { Json = JsonConvert.SerializeObject(ambiguous, Formatting.Indented) };
                    }

                    // With no substring match, attachment stays null and falls through to the
                    // not-found response.
                    if (partialMatches.Count == 1)
                    {
                        attachment = await _taskService.GetAttachmentForDownloadAsync(partialMatches[0].AttachmentId, username, roleNames);
                    }
                }

                // Also reached when the download call returns null for a matched attachment; the
                // response lists all attachments of the task so the agent can retry.
                if (attachment == null)
                {
                    var notFound = new ReadAttachmentResultDto
                    {
                        Status = "not-found",
                        TaskId = taskId.Value,
                        FileName = requestedFileName,
                        Reason = "No attachment matched the provided fileName.",
                        Attachments = attachments.Select(ToAttachmentMetadata).ToList()
                    };
                    return new ToolCallResult { Json = JsonConvert.SerializeObject(notFound, Formatting.Indented) };
                }
            }

            // Reached only once an attachment is chosen; empty or missing content ends the call
            // with an error, and nothing is stored.
            if (attachment.FileContent == null || attachment.FileContent.Length == 0)
                return new ToolCallResult { Error = "This attachment has no stored file content (it may be a legacy external attachment)." };

            // Extraction failures leave extractedText null and are logged as warnings; the
            // document is still stored, and extractedTextLength reports 0.
            string? extractedText = null;
            try
            {
                extractedText = await _textExtractor.ExtractTextAsync(attachment.FileContent, attachment.FileType, attachment.FileName);
            }
            catch (Exception ex)
            {
                TraceLog.Warn<ReadTaskAttachmentFunction>($"Text extraction failed for attachment {attachment.AttachmentId} ({attachment.FileName}): {ex.Message}");
            }

            // Each successful call builds a document with a fresh id, so loading the same
            // attachment again yields a different documentId. FileSize here is the byte length of
            // the stored content, whereas the result reports attachment.FileSize.
            var document = new AgentDocument
            {
                Id = Guid.NewGuid(),
                AgentId = context.Agent.Id,
                FileName = attachment.FileName,
                FileSize = attachment.FileContent.Length,
                ContentType = attachment.FileType,
                FileContent = attachment.FileContent,
                ExtractedText = extractedText,
                UploadedBy = username,
                UploadedDate = DateTime.UtcNow
            };

            // Stored before the result is built; if this throws, the outer catch returns an error
            // and no documentId is reported.
            await _documentRepository.AddDocumentAsync(document);

            var inlineBehavior = DetermineInlineBehavior(attachment.FileType, attachment.FileName);

            // The reason text depends on inlineBehavior: text-extract points the agent to
            // read-agent-document, and the inline kinds point to the next turn.
            var result = new ReadAttachmentResultDto
            {
                Status = "ok",
                DocumentId = document.Id.ToString(),
                AttachmentId = attachment.AttachmentId,
                TaskId = attachment.TaskId,
                FileName = attachment.FileName,
                FileType = attachment.FileType,
                FileSize = attachment.FileSize,
                InlineBehavior = inlineBehavior,
                ExtractedTextLength = extractedText?.Length ?? 0,
                Reason = inlineBehavior == "text-extract"
                    ? "File loaded into the agent document store. Use read-agent-document with this documentId to read the contents."
                    : "File loaded into the agent document store. It will be available inline on the next turn."
            };

            return new ToolCallResult { Json = JsonConvert.SerializeObject(result, Formatting.Indented) };
        }
        catch (Exception ex)
        {
            TraceLog.Error<ReadTaskAttachmentFunction>("Error reading task attachment", ex);
            return new ToolCallResult { Error = "Failed to read task attachment: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns the argument parsed as a GUID when possible; a blank or malformed argument yields
    /// associatedTaskId instead.
    /// </summary>
    private static Guid? ResolveTaskId(string? taskIdArg, Guid? associatedTaskId)
    {
        if (!string.IsNullOrWhiteSpace(taskIdArg) && Guid.TryParse(taskIdArg, out var parsedTaskId))
            return parsedTaskId;

        return associatedTaskId;
    }

    /// <summary>
    /// Copies listing fields only, leaving out the file content, for the needs-selection, ambiguous
    /// and not-found responses.
    /// </summary>
    private static AttachmentMetadataDto ToAttachmentMetadata(TaskAttachment attachment)
    {
        return new AttachmentMetadataDto
        {
            AttachmentId = attachment.AttachmentId,
            TaskId = attachment.TaskId,
            FileName = attachment.FileName,
            FileType = attachment.FileType,
            FileSize = attachment.FileSize,
            UploadedBy = attachment.UploadedBy,
            UploadedAt = attachment.UploadedAt
        };
    }

    /// <summary>
    /// Decides how the loaded file is presented: images and PDFs go inline,
    /// everything else is left for read-agent-document.
    /// </summary>
    private static string DetermineInlineBehavior(string? contentType, string fileName)
    {
        // Content type and extension are both lowercased, so IMAGE/PNG or .JPG match. Images are
        // checked before PDFs: image/svg+xml counts as inline-image, and a file typed
        // application/octet-stream but named a.pdf gives inline-pdf.
        var normalizedType = (contentType ?? string.Empty).ToLowerInvariant();
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();

        if (normalizedType.StartsWith("image/") || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp")
            return "inline-image";

        if (normalizedType == "application/pdf" || normalizedType == "application/x-pdf" || ext == ".pdf")
            return "inline-pdf";

        // Any other type, for example .docx or text/plain, is left for read-agent-document.
        return "text-extract";
    }

    /// <summary>
    /// Ids are kept as strings and parsed in ExecuteAsync, so a malformed value reaches that code
    /// instead of failing deserialization.
    /// </summary>
    [PreserveNames]
    public class Args
    {
        [JsonProperty("taskId")]
        public string? TaskId { get; set; }

        [JsonProperty("attachmentId")]
        public string? AttachmentId { get; set; }

        [JsonProperty("fileName")]
        public string? FileName { get; set; }
    }

    /// <summary>
    /// One listing entry; FileSize is the attachment's recorded size, and UploadedAt is passed
    /// through unchanged.
    /// </summary>
    [PreserveNames]
    public class AttachmentMetadataDto
    {
        [JsonProperty("attachmentId")]
        public Guid AttachmentId { get; set; }

        [JsonProperty("taskId")]
        public Guid TaskId { get; set; }

        [JsonProperty("fileName")]
        public string? FileName { get; set; }

        [JsonProperty("fileType")]
        public string? FileType { get; set; }

        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        [JsonProperty("uploadedBy")]
        public string? UploadedBy { get; set; }

        [JsonProperty("uploadedAt")]
        public DateTime UploadedAt { get; set; }
    }

    /// <summary>
    /// Shared by the ok, needs-selection, ambiguous and not-found responses. Properties marked
    /// NullValueHandling.Ignore are omitted when unset, so each status shows only the fields it
    /// filled, while status is always written.
    /// </summary>
    [PreserveNames]
    public class ReadAttachmentResultDto
    {
        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("taskId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? TaskId { get; set; }

        [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
        public string? FileName { get; set; }

        [JsonProperty("attachmentCount", NullValueHandling = NullValueHandling.Ignore)]
        public int? AttachmentCount { get; set; }

        [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
        public List<AttachmentMetadataDto>? Attachments { get; set; }

        [JsonProperty("matches", NullValueHandling = NullValueHandling.Ignore)]
        public List<AttachmentMetadataDto>? Matches { get; set; }

        [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
        public string? Reason { get; set; }

        [JsonProperty("documentId", NullValueHandling = NullValueHandling.Ignore)]
        public string? DocumentId { get; set; }

        [JsonProperty("attachmentId", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? AttachmentId { get; set; }

        [JsonProperty("fileType", NullValueHandling = NullValueHandling.Ignore)]
        public string? FileType { get; set; }

        [JsonProperty("fileSize", NullValueHandling = NullValueHandling.Ignore)]
        public long? FileSize { get; set; }

        [JsonProperty("inlineBehavior", NullValueHandling = NullValueHandling.Ignore)]
        public string? InlineBehavior { get; set; }

        [JsonProperty("extractedTextLength", NullValueHandling = NullValueHandling.Ignore)]
        public int? ExtractedTextLength { get; set; }
    }
}
