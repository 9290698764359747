/*
 * Agent tool that attaches content to a task-board task. It runs only for agents associated with a
 * task. The target task is the explicit taskId or, when none is given, the associated one. Exactly
 * one content source is accepted, either inline text, base64 bytes, or an agent document, and each
 * path yields the bytes, a MIME type and a file name. The content must be non-empty and within the
 * size cap. The username and roles are then resolved and passed to the task service with the
 * content, and the stored attachment's fields come back as JSON. For documents, ownership by the
 * calling agent is checked, and a note is added when the document's text has image references.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Ixrovik.Tasks;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Writes files to a task's attachment area on the task board from within an agent run.
/// </summary>
public class WriteTaskAttachmentFunction : BaseAgentFunction
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, compared with the decoded content length.
    /// </summary>
    private const long MaxFileBytes = 10 * 1024 * 1024;
    private readonly ITaskService _taskService;
    /// <summary>
    /// May be null. It is only needed for documentId, and that path checks it first.
    /// </summary>
    private readonly Ixrovik.Services.IAgentDocumentRepository _documentRepository;

    public WriteTaskAttachmentFunction(
        ITraceLog traceLog,
        ITaskService taskService,
        Ixrovik.Services.IAgentDocumentRepository documentRepository)
        : base(traceLog)
    {
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        // Unlike the task service, a null repository is allowed here.
        _documentRepository = documentRepository;
    }

    public override string FunctionName => "write-task-attachment";

    public override string Description =>
        "Attaches a file to a task on the task board. Provide EITHER text (UTF-8, with fileName) OR contentBase64 (binary, with fileName) " +
        "OR documentId (a document of this agent, e.g. one written with create-document; fileName and fileType default from it). " +
        "taskId defaults to the agent's current task. Use this to hand off documents to downstream tasks in a chain.";

    public override string DefaultFolderName => "Collaboration";

    [PreserveNames]
    public class Args
    {
        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("fileType")]
        public string FileType { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("contentBase64")]
        public string ContentBase64 { get; set; }

        [JsonProperty("documentId")]
        public string DocumentId { get; set; }
    }

    [PreserveNames]
    public class WriteAttachmentResultDto
    {
        [JsonProperty("status")]
        public string Status { get; set; }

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

        /// <summary>
        /// NullValueHandling.Ignore drops the note from the JSON when no note applies.
        /// </summary>
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
        public string Note { get; set; }
    }

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var properties = new Dictionary<string, GptFunctionParameter>
        {
            ["taskId"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional task ID (GUID). Defaults to the current task from agent context when available."
            },
            ["fileName"] = new GptFunctionParameter
            {
                type = "string",
                description = "File name including extension (e.g. 'brief.txt', 'data.json'). Required with text or contentBase64; defaults to the document's file name with documentId."
            },
            ["fileType"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional MIME type. Defaults to text/plain when text is provided, application/octet-stream for contentBase64, the document's own type for documentId."
            },
            ["text"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional UTF-8 text content. Use this for plain-text documents (txt, md, json, csv, etc.)."
            },
            ["contentBase64"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional base64-encoded binary content. Use this for binary files (PDF, images, docx, etc.). Mutually exclusive with text and documentId."
            },
            ["documentId"] = new GptFunctionParameter
            {
                type = "string",
                description = "Optional agent document ID of a document of this agent (for example a report written with create-document). Mutually exclusive with text and contentBase64."
            }
        };

        // Nothing is marked required because which fields are needed depends on the chosen source;
        // ExecuteAsync enforces those rules.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = properties,
            required = new List<string>()
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        if (!isComplete)
        {
            return null;
        }

        // An associated task is needed even when taskId is given explicitly. That explicit id then
        // overrides it.
        var taskContext = TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context);
        if (taskContext == null)
        {
            return ErrorResult("This tool is only available to agents associated with a task.", isComplete);
        }

        // Empty arguments go straight to the "Invalid arguments" error without parsing.
        var parsed = string.IsNullOrWhiteSpace(args) ? null : ParseFunctionArgs<Args>(args);
        if (parsed == null)
        {
            return ErrorResult("Invalid arguments", isComplete);
        }

        Guid taskId;
        if (!string.IsNullOrWhiteSpace(parsed.TaskId))
        {
            if (!Guid.TryParse(parsed.TaskId, out taskId))
            {
                return ErrorResult("taskId must be a GUID", isComplete);
            }
        }
        else
        {
            taskId = taskContext.Value;
        }

        // Text and base64 count when non-empty, so whitespace-only values still count. documentId
        // must contain non-whitespace characters.
        var hasText = !string.IsNullOrEmpty(parsed.Text);
        var hasBase64 = !string.IsNullOrEmpty(parsed.ContentBase64);
        var hasDocumentId = !string.IsNullOrWhiteSpace(parsed.DocumentId);

        // Counts the sources given: text plus documentId makes 2 and is rejected.
        if ((hasText ? 1 : 0) + (hasBase64 ? 1 : 0) + (hasDocumentId ? 1 : 0) > 1)
        {
            return ErrorResult("Provide only one of text, contentBase64 or documentId.", isComplete);
        }

        if (!hasText && !hasBase64 && !hasDocumentId)
        {
            return ErrorResult("Provide either text, contentBase64 or documentId.", isComplete);
        }

        // Only the document path may omit fileName, because the document supplies a fallback name.
        if (!hasDocumentId && string.IsNullOrWhiteSpace(parsed.FileName))
        {
            return ErrorResult("fileName is required", isComplete);
        }

        // Stays null when no fileName was sent on the document path, until the document's name
        // fills it.
        var fileName = parsed.FileName?.Trim();
        string note = null;
        byte[] content;
        string fileType;

        if (hasDocumentId)
        {
            if (!Guid.TryParse(parsed.DocumentId, out Guid documentId))
            {
                return ErrorResult("documentId must be an agent document ID (GUID).", isComplete);
            }
            if (_documentRepository == null || context?.Agent == null)
            {
                return ErrorResult("Agent documents are not available here.", isComplete);
            }
            var document = await _documentRepository.GetDocumentByIdAsync(documentId);
            if (document == null)
            {
                return ErrorResult("Document not found.", isComplete);
            }
            // A document owned by another agent is refused even though it exists.
            if (document.AgentId != context.Agent.Id)
            {
                return ErrorResult("Document does not belong to this agent.", isComplete);
            }
            // Null content becomes an empty array, which the empty-content check below then
            // rejects.
            content = document.FileContent ?? Array.Empty<byte>();
            // An explicit fileType wins after trimming, then the document's ContentType, then
            // application/octet-stream.
            fileType = string.IsNullOrWhiteSpace(parsed.FileType) ? (string.IsNullOrWhiteSpace(document.ContentType) ? "application/octet-stream" : document.ContentType) : parsed.FileType!.Trim();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = document.FileName;
            }
            // The attachment is the document's source: its ixrovik-document: image references are
            // not embedded and do not resolve outside this agent's viewer.
            if (AgentDocumentImageReferences.Find(document.ExtractedText).Count > 0)
            {
                note = "The attachment is the document's source: its ixrovik-document: image references are not embedded and do not show outside this agent's viewer.";
            }
        }
        else if (hasText)
        {
            // Text needs no decoding step. Its type defaults to text/plain.
            content = System.Text.Encoding.UTF8.GetBytes(parsed.Text);
            fileType = string.IsNullOrWhiteSpace(parsed.FileType) ? "text/plain" : parsed.FileType.Trim();
        }
        else
        {
            try
            {
                // Base64 of only spaces passes the presence test, trims to "", and decodes to zero
                // bytes, so it is caught by the empty check rather than here.
                content = Convert.FromBase64String(parsed.ContentBase64!.Trim());
            }
            catch (FormatException)
            {
                return ErrorResult("contentBase64 is not valid base64.", isComplete);
            }

            fileType = string.IsNullOrWhiteSpace(parsed.FileType) ? "application/octet-stream" : parsed.FileType.Trim();
        }

        // Reached by each source; in practice empty content only comes from a document or from
        // whitespace-only base64.
        if (content.Length == 0)
        {
            return ErrorResult("Attachment content is empty.", isComplete);
        }

        if (content.Length > MaxFileBytes)
        {
            return ErrorResult($"Attachment exceeds the {MaxFileBytes} byte limit.", isComplete);
        }

        // Roles are derived from the resolved username, not read from the user object.
        var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
        var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);

        try
        {
            // The length is passed separately from the bytes, together with the caller's username
            // and roles.
            var attachment = await _taskService.AddAttachmentFileAsync(taskId, fileName, fileType, content.Length, content, username, roleNames);

            if (attachment == null)
            {
                return new ToolCallResult { Error = "Failed to create attachment." };
            }

            // The DTO copies the fields of the returned attachment rather than the inputs, so it
            // shows whatever the service stored.
            var dto = new WriteAttachmentResultDto
            {
                Status = "ok",
                AttachmentId = attachment.AttachmentId,
                TaskId = attachment.TaskId,
                FileName = attachment.FileName,
                FileType = attachment.FileType,
                FileSize = attachment.FileSize,
                Note = note
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(dto, Formatting.Indented),
                Message = $"Attached {attachment.FileName} to task"
            };
        }
        catch (UnauthorizedAccessException ex)
        {
            return new ToolCallResult { Error = $"Access denied: {ex.Message}" };
        }
        catch (ArgumentException ex)
        {
            return new ToolCallResult { Error = ex.Message };
        }
        catch (Exception ex)
        {
            TraceLog.Error<WriteTaskAttachmentFunction>("Error writing task attachment", ex);
            return new ToolCallResult { Error = $"Failed to write task attachment: {ex.Message}" };
        }
    }
}
