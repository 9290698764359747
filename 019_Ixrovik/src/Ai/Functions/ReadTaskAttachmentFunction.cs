/*
 * Exposes an agent tool that, for the caller's task, finds one attachment and returns its
 * extracted text as indented JSON. ExecuteAsync validates and clamps the arguments, then selects
 * the attachment either by ID or by matching a file name against the task's attachment list. Every
 * service call carries the resolved username and role names. When no single attachment can be
 * chosen, it returns a status payload ("needs-selection", "ambiguous" or "not-found") listing
 * candidate metadata. Otherwise it loads the stored bytes, runs them through the text extractor
 * and truncates the result to the requested character budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Reads extracted text from a task attachment using stored file bytes.
    /// If no selector is provided, returns attachment metadata for the task.
    /// </summary>
    public class ReadTaskAttachmentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Supplies attachment lists and per-attachment downloads, each filtered by the username
        /// and role names passed in.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Turns stored file bytes into plain text, given the bytes, file type and file name.
        /// </summary>
        private readonly IDocumentTextExtractor _textExtractor;
        /// <summary>
        /// Used when maxChars is missing, zero or negative.
        /// </summary>
        private const int DefaultMaxChars = 20000;
        /// <summary>
        /// Upper bound on maxChars; larger requests are lowered to this value.
        /// </summary>
        private const int MaxMaxChars = 100000;

        /// <summary>
        /// Raw tool arguments as the model sends them. The IDs are kept as strings so ExecuteAsync
        /// can report a non-GUID value as an error rather than fail during deserialization.
        /// </summary>
        [PreserveNames]
        public class Args
        {
            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("attachmentId")]
            public string AttachmentId { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }

            /// <summary>
            /// Nullable so that an omitted value can be told apart from an explicit number; both
            /// null and values of zero or below fall back to DefaultMaxChars.
            /// </summary>
            [JsonProperty("maxChars")]
            public int? MaxChars { get; set; }
        }

        /// <summary>
        /// Summary of one attachment for listing and disambiguation. It carries neither the file
        /// bytes nor the stored path.
        /// </summary>
        [PreserveNames]
        public class AttachmentMetadataDto
        {
            [JsonProperty("attachmentId")]
            public Guid AttachmentId { get; set; }

            [JsonProperty("taskId")]
            public Guid TaskId { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }

            [JsonProperty("fileType")]
            public string FileType { get; set; }

            [JsonProperty("fileSize")]
            public long FileSize { get; set; }

            [JsonProperty("uploadedBy")]
            public string UploadedBy { get; set; }

            [JsonProperty("uploadedAt")]
            public DateTime UploadedAt { get; set; }
        }

        /// <summary>
        /// Used only for the single attachment that was resolved, adding the stored path to the
        /// listing fields.
        /// </summary>
        [PreserveNames]
        public class AttachmentDetailDto : AttachmentMetadataDto
        {
            [JsonProperty("storedPath")]
            public string StoredPath { get; set; }
        }

        /// <summary>
        /// Shared response shape for every outcome. Null properties are dropped from the JSON, so
        /// each status emits only the fields its branch sets; Status is one of "needs-selection",
        /// "ambiguous", "not-found" or "ok".
        /// </summary>
        [PreserveNames]
        public class ReadAttachmentResultDto
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("taskId", NullValueHandling = NullValueHandling.Ignore)]
            public Guid? TaskId { get; set; }

            [JsonProperty("fileName", NullValueHandling = NullValueHandling.Ignore)]
            public string FileName { get; set; }

            [JsonProperty("attachmentCount", NullValueHandling = NullValueHandling.Ignore)]
            public int? AttachmentCount { get; set; }

            [JsonProperty("attachments", NullValueHandling = NullValueHandling.Ignore)]
            public List<AttachmentMetadataDto> Attachments { get; set; }

            [JsonProperty("matches", NullValueHandling = NullValueHandling.Ignore)]
            public List<AttachmentMetadataDto> Matches { get; set; }

            [JsonProperty("reason", NullValueHandling = NullValueHandling.Ignore)]
            public string Reason { get; set; }

            [JsonProperty("attachment", NullValueHandling = NullValueHandling.Ignore)]
            public AttachmentDetailDto Attachment { get; set; }

            [JsonProperty("canExtractText", NullValueHandling = NullValueHandling.Ignore)]
            public bool? CanExtractText { get; set; }

            [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
            public string Text { get; set; }

            [JsonProperty("textTruncated", NullValueHandling = NullValueHandling.Ignore)]
            public bool? TextTruncated { get; set; }

            [JsonProperty("totalExtractedCharacters", NullValueHandling = NullValueHandling.Ignore)]
            public int? TotalExtractedCharacters { get; set; }

            [JsonProperty("returnedCharacters", NullValueHandling = NullValueHandling.Ignore)]
            public int? ReturnedCharacters { get; set; }
        }

        public ReadTaskAttachmentFunction(ITraceLog traceLog, ITaskService taskService, IDocumentTextExtractor textExtractor)
            : base(traceLog)
        {
            // Both dependencies are required at construction, so later calls can use them without
            // null checks.
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        }

        public override string FunctionName => "read-task-attachment";

        public override string Description =>
            "Reads text from a task attachment. Provide attachmentId, or provide fileName (optionally with taskId). " +
            "If no selector is provided, returns attachment metadata for the task.";

        public override string DefaultFolderName => "Collaboration";

        /// <summary>
        /// Builds a fixed schema of four properties. No required list is set, so the model may omit
        /// any of them.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["taskId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional task ID (GUID). Defaults to the current task from agent context when available."
                    },
                    ["attachmentId"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional attachment ID (GUID). Preferred when known."
                    },
                    ["fileName"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional attachment file name (case-insensitive). Used when attachmentId is not provided."
                    },
                    ["maxChars"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = $"Optional maximum extracted text characters to return (default {DefaultMaxChars}, max {MaxMaxChars})."
                    }
                }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            // An incomplete call produces a null result and does no work.
            if (!isComplete)
                return null;

            // The tool runs only for agents tied to a task. This ID also serves as the fallback
            // task when the arguments give none.
            var associatedTaskId = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context);
            if (!associatedTaskId.HasValue)
                return ErrorResult("This tool is only available to agents associated with a task.", isComplete);

            // Empty or whitespace arguments become an Args with every property null, which leads
            // to the metadata listing for the associated task.
            var parsed = string.IsNullOrWhiteSpace(args) ? new Args() : ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return ErrorResult("Invalid arguments", isComplete);

            // Example: null gives 20000, -5 gives 20000, 150000 gives 100000 and 500 stays 500.
            var maxChars = parsed.MaxChars ?? DefaultMaxChars;
            if (maxChars <= 0)
                maxChars = DefaultMaxChars;
            if (maxChars > MaxMaxChars)
                maxChars = MaxMaxChars;

            // The username and its role names are passed to every task-service call below, so
            // results reflect what this user may see.
            var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
            var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

            // An explicit taskId that parses as a GUID wins; otherwise the associated task ID is
            // used.
            var taskId = ResolveTaskId(parsed.TaskId, associatedTaskId);
            if (!string.IsNullOrWhiteSpace(parsed.TaskId) && !taskId.HasValue)
                return ErrorResult("taskId must be a GUID", isComplete);

            Guid? attachmentId = null;
            // A blank attachmentId counts as absent. Any other value must parse as a GUID or the
            // call stops with an error.
            if (!string.IsNullOrWhiteSpace(parsed.AttachmentId))
            {
                if (!Guid.TryParse(parsed.AttachmentId, out var parsedAttachmentId))
                    return ErrorResult("attachmentId must be a GUID", isComplete);
                attachmentId = parsedAttachmentId;
            }

            // Only the lookup, matching and extraction below are wrapped; exceptions raised here
            // are logged and returned as an Error result.
            try
            {
                if (!attachmentId.HasValue &&
                    string.IsNullOrWhiteSpace(parsed.FileName) &&
                    !taskId.HasValue)
                {
                    return ErrorResult("Provide attachmentId, or fileName + taskId (or taskId in agent context).", isComplete);
                }

                Models.TaskAttachment attachment = null;

                // An attachment ID takes priority over fileName; when both are given, fileName is
                // ignored.
                if (attachmentId.HasValue)
                {
                    // A null result covers both a missing attachment and one the user cannot
                    // access; the message does not say which.
                    attachment = await _taskService.GetAttachmentForDownloadAsync(attachmentId.Value, username, roleNames);
                    if (attachment == null)
                        return ErrorResult("Attachment not found or access denied.", isComplete);

                    // Because taskId falls back to the associated task, an attachment from any
                    // other task is rejected even when no taskId argument was given.
                    if (taskId.HasValue && attachment.TaskId != taskId.Value)
                        return ErrorResult("attachmentId does not belong to the provided taskId.", isComplete);
                }
                else
                {
                    if (!taskId.HasValue)
                    {
                        return ErrorResult("taskId is required when attachmentId is not provided.", isComplete);
                    }

                    // A null list from the service is treated as empty, so the counts and
                    // projections below stay valid.
                    var attachments = await _taskService.GetAttachmentsAsync(taskId.Value, username, roleNames)
                                      ?? new List<Models.TaskAttachment>();

                    // With no file name, the call lists the task's attachments rather than picking
                    // one. It reports count zero with its own reason when the task has none.
                    if (string.IsNullOrWhiteSpace(parsed.FileName))
                    {
                        var payload = new ReadAttachmentResultDto
                        {
                            Status = "needs-selection",
                            TaskId = taskId.Value,
                            AttachmentCount = attachments.Count,
                            Attachments = attachments.Select(ToAttachmentMetadata).ToList(),
                            Reason = attachments.Count == 0
                                ? "No attachments found for this task."
                                : "Provide attachmentId or fileName to read a specific attachment."
                        };

                        return new ToolCallResult
                        {
                            Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                        };
                    }

                    // Trimmed so that surrounding spaces do not prevent a match; attachments
                    // without a file name never match.
                    var requestedFileName = parsed.FileName.Trim();
                    // Whole-name comparison ignoring case: "REPORT.pdf" matches "report.PDF" but
                    // not "report.pdf.bak".
                    var exactMatches = attachments
                        .Where(a => !string.IsNullOrWhiteSpace(a.FileName) &&
                                    a.FileName.Equals(requestedFileName, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // Two attachments with the same name cannot be told apart by name, so the
                    // caller must switch to attachmentId.
                    if (exactMatches.Count > 1)
                    {
                        var payload = new ReadAttachmentResultDto
                        {
                            Status = "ambiguous",
                            TaskId = taskId.Value,
                            FileName = requestedFileName,
                            Reason = "Multiple attachments have the same file name. Use attachmentId.",
                            Matches = exactMatches.Select(ToAttachmentMetadata).ToList()
                        };

                        return new ToolCallResult
                        {
                            Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                        };
                    }

                    // A single exact match is used even if the name would also match other files
                    // partially. Example: "notes.txt" picks "notes.txt" over "old notes.txt".
                    if (exactMatches.Count == 1)
                    {
                        // The list entry holds only metadata, so the attachment is fetched again
                        // by ID to obtain its file content.
                        attachment = await _taskService.GetAttachmentForDownloadAsync(exactMatches[0].AttachmentId, username, roleNames);
                    }
                    else
                    {
                        // Substring fallback ignoring case, used only when nothing matches
                        // exactly. "budget" matches "Q3 budget.xlsx" and "budget-draft.docx".
                        var partialMatches = attachments
                            .Where(a => !string.IsNullOrWhiteSpace(a.FileName) &&
                                        a.FileName.IndexOf(requestedFileName, StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToList();

                        // Example: "budget" against "Q3 budget.xlsx" and "budget-draft.docx" gives
                        // two matches, and both are returned as ambiguous.
                        if (partialMatches.Count > 1)
                        {
                            var payload = new ReadAttachmentResultDto
                            {
                                Status = "ambiguous",
                                TaskId = taskId.Value,
                                FileName = requestedFileName,
                                Reason = "Multiple attachments partially match the provided fileName. Use attachmentId or a more specific fileName.",
                                Matches = partialMatches.Select(ToAttachmentMetadata).ToList()
                            };

                            return new ToolCallResult
                            {
                                Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                            };
                        }

                        // When no name contains the request, attachment stays null and the
                        // not-found branch below handles it.
                        if (partialMatches.Count == 1)
                        {
                            attachment = await _taskService.GetAttachmentForDownloadAsync(partialMatches[0].AttachmentId, username, roleNames);
                        }
                    }

                    // Reached when no name matched, or when the download call returned null for
                    // the matched ID. Both cases are reported as not-found with the full list.
                    if (attachment == null)
                    {
                        var payload = new ReadAttachmentResultDto
                        {
                            Status = "not-found",
                            TaskId = taskId.Value,
                            FileName = requestedFileName,
                            Reason = "No attachment matched the provided fileName.",
                            Attachments = attachments.Select(ToAttachmentMetadata).ToList()
                        };

                        return new ToolCallResult
                        {
                            Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                        };
                    }
                }

                // At this point attachment is non-null from one of the paths above.
                var attachmentDetail = new AttachmentDetailDto
                {
                    AttachmentId = attachment.AttachmentId,
                    TaskId = attachment.TaskId,
                    FileName = attachment.FileName,
                    FileType = attachment.FileType,
                    FileSize = attachment.FileSize,
                    UploadedBy = attachment.UploadedBy,
                    UploadedAt = attachment.UploadedAt,
                    StoredPath = attachment.StoredPath
                };

                // Without stored bytes there is nothing to extract. The status is still "ok", with
                // canExtractText false and zero characters, so the caller still gets the metadata.
                if (attachment.FileContent == null || attachment.FileContent.Length == 0)
                {
                    var payload = new ReadAttachmentResultDto
                    {
                        Status = "ok",
                        Attachment = attachmentDetail,
                        CanExtractText = false,
                        Reason = "This attachment has no stored file content (it may be a legacy external attachment).",
                        TextTruncated = false,
                        TotalExtractedCharacters = 0
                    };

                    return new ToolCallResult
                    {
                        Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                    };
                }

                // Runs only when stored bytes exist; the file type and name let the extractor
                // decide how to read them.
                var extractedText = await _textExtractor.ExtractTextAsync(
                    attachment.FileContent,
                    attachment.FileType,
                    attachment.FileName);

                // A null or whitespace-only result is reported as an unsupported type, using the
                // same payload shape as the no-content case.
                if (string.IsNullOrWhiteSpace(extractedText))
                {
                    var payload = new ReadAttachmentResultDto
                    {
                        Status = "ok",
                        Attachment = attachmentDetail,
                        CanExtractText = false,
                        Reason = "Cannot extract text from this attachment type.",
                        TextTruncated = false,
                        TotalExtractedCharacters = 0
                    };

                    return new ToolCallResult
                    {
                        Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                    };
                }

                // The length is taken before truncation so the caller can see how much text was
                // left out.
                var totalChars = extractedText.Length;
                var truncated = false;
                var text = extractedText;
                // Example: with 250000 extracted characters and maxChars 20000, the first 20000
                // are returned, textTruncated is true, totalExtractedCharacters is 250000 and
                // returnedCharacters is 20000.
                if (text.Length > maxChars)
                {
                    text = text.Substring(0, maxChars);
                    truncated = true;
                }

                // ReturnedCharacters equals maxChars when truncated and the full length otherwise.
                var successPayload = new ReadAttachmentResultDto
                {
                    Status = "ok",
                    Attachment = attachmentDetail,
                    CanExtractText = true,
                    Text = text,
                    TextTruncated = truncated,
                    TotalExtractedCharacters = totalChars,
                    ReturnedCharacters = text.Length
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(successPayload, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack, and only its message goes back to the
                // agent in the Error field.
                TraceLog.Error<ReadTaskAttachmentFunction>("Error reading task attachment", ex);
                return new ToolCallResult
                {
                    Error = $"Failed to read task attachment: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// An unparseable or blank taskId argument falls back to the associated task ID, which
        /// ExecuteAsync has already confirmed is present.
        /// </summary>
        private static Guid? ResolveTaskId(string taskIdArg, Guid? associatedTaskId)
        {
            if (!string.IsNullOrWhiteSpace(taskIdArg) && Guid.TryParse(taskIdArg, out var parsedTaskId))
                return parsedTaskId;

            return associatedTaskId;
        }

        /// <summary>
        /// Copies the listing fields only; the file content and stored path are left out of every
        /// multi-attachment payload.
        /// </summary>
        private static AttachmentMetadataDto ToAttachmentMetadata(Models.TaskAttachment attachment)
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
    }
}
