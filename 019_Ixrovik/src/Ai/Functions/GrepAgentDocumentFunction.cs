/*
 * Searches the text of an agent's uploaded documents and, when the agent is tied to a task, the
 * text of that task's attachments, returning matching lines with line numbers and optional context
 * as indented JSON. ExecuteAsync validates and normalizes the arguments and builds at most one
 * Regex. It then scans agent documents first and task attachments second, with both phases sharing
 * one match budget and one running size estimate. SearchText does the per-text line scan,
 * GetAttachmentsToSearchAsync selects and loads attachments, and EstimateSize approximates output
 * size so results stop growing near MaxCharsReturned. Validation failures and exceptions come back
 * as ToolCallResult errors instead of being thrown.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Services;
using Ixrovik.Tasks;
using Ixrovik.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Sitecore.Data;
using ITraceLog = Ixrovik.Core.Infrastructure.ITraceLog;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Function tool for grepping (searching) within agent uploaded document text.
/// </summary>
public class GrepAgentDocumentFunction : BaseAgentFunction
{
    /// <summary>
    /// Set only in the constructor, which rejects null for each of these three dependencies. Agent
    /// documents are searched through their stored ExtractedText as is, while task attachment bytes
    /// go through the extractor at search time.
    /// </summary>
    private readonly IAgentDocumentRepository _documentRepository;
    private readonly ITaskService _taskService;
    private readonly IDocumentTextExtractor _textExtractor;

    /// <summary>
    /// Used when maxMatches is absent, zero or negative; the budget covers documents and
    /// attachments together, not each file separately.
    /// </summary>
    private const int DefaultMaxMatches = 50;
    /// <summary>
    /// Upper bound for maxMatches, so a request for 500 is lowered to 200.
    /// </summary>
    private const int MaxMaxMatches = 200;
    /// <summary>
    /// Both contextBefore and contextAfter are clamped into the range 0 to 5.
    /// </summary>
    private const int MaxContextLines = 5;
    /// <summary>
    /// Approximate character budget measured by EstimateSize as a sum of string lengths, so JSON
    /// syntax, indentation and numeric fields are not counted toward it.
    /// </summary>
    private const int MaxCharsReturned = 120_000;
    /// <summary>
    /// Each line is cut to this length before matching and output, so text past character 4,000 of
    /// a long line can never match.
    /// </summary>
    private const int MaxCharsPerLine = 4_000;

    /// <summary>
    /// Canonical scope names that NormalizeSource maps aliases onto; the two Result constants are
    /// the SourceType values written into each per-file result.
    /// </summary>
    private const string SourceAll = "all";
    private const string SourceAgentDocuments = "documents";
    private const string SourceTaskAttachments = "task-attachments";
    private const string ResultSourceAgentDocument = "agent-document";
    private const string ResultSourceTaskAttachment = "task-attachment";

    /// <summary>
    /// Creates a new GrepAgentDocumentFunction instance.
    /// </summary>
    public GrepAgentDocumentFunction(
        IAgentDocumentRepository documentRepository,
        ITaskService taskService,
        IDocumentTextExtractor textExtractor,
        ITraceLog traceLog)
        : base(traceLog)
    {
        _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
        _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
        _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
    }

    /// <inheritdoc />
    public override string FunctionName => "grep-agent-document";

    /// <inheritdoc />
    public override string Description =>
        "Searches within uploaded agent document text and accessible task attachment text, returning matching lines with optional context.";

    /// <inheritdoc />
    public override string DefaultFolderName => "Research";

    /// <inheritdoc />
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        // Schema advertised to the model; its property names must stay in step with the
        // JsonProperty names on GrepAgentDocumentArgs, which is how the arguments are read back,
        // and only pattern is required.
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "pattern",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Text to search for (literal by default unless useRegex=true)."
                    }
                },
                {
                    "source",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Search scope: 'all' (default), 'documents', or 'task-attachments'."
                    }
                },
                {
                    "documentId",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Restrict agent-document search to a single document GUID."
                    }
                },
                {
                    "taskId",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Restrict task-attachment search to a specific task GUID. Defaults to the current task when the agent is task-associated."
                    }
                },
                {
                    "attachmentId",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Restrict task-attachment search to a single attachment GUID."
                    }
                },
                {
                    "fileName",
                    new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. Restrict task-attachment search to attachments whose filename matches this value (exact match first, otherwise partial match)."
                    }
                },
                {
                    "useRegex",
                    new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. If true, treat pattern as a .NET regular expression. Default false."
                    }
                },
                {
                    "caseInsensitive",
                    new GptFunctionParameter
                    {
                        type = "boolean",
                        description = "Optional. If true, search case-insensitively. Default false."
                    }
                },
                {
                    "maxMatches",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = $"Optional. Maximum number of matching lines to return (default {DefaultMaxMatches}, max {MaxMaxMatches})."
                    }
                },
                {
                    "contextBefore",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = $"Optional. Number of context lines before each match (default 0, max {MaxContextLines})."
                    }
                },
                {
                    "contextAfter",
                    new GptFunctionParameter
                    {
                        type = "integer",
                        description = $"Optional. Number of context lines after each match (default 0, max {MaxContextLines})."
                    }
                }
            },
            required = new List<string> { "pattern" }
        });
    }

    /// <inheritdoc />
    public override async Task<ToolCallResult?> ExecuteAsync(
        string? args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        Operations.User? user = null)
    {
        // While isComplete is false nothing is parsed or searched, and the null result keeps this
        // case apart from the error results below.
        if (!isComplete) return null;
        if (context?.Agent == null) return new ToolCallResult { Error = "Agent context not available." };
        if (string.IsNullOrWhiteSpace(args)) return new ToolCallResult { Error = "Missing arguments." };

        try
        {
            // A null parse result and a blank pattern both give the same error; the pattern is
            // never trimmed, so leading or trailing spaces are part of the search text.
            var grepArgs = ParseFunctionArgs<GrepAgentDocumentArgs>(args!);
            if (grepArgs == null || string.IsNullOrWhiteSpace(grepArgs.Pattern))
                return new ToolCallResult { Error = "Missing required parameter: pattern." };

            // NormalizeSource returns null only for unrecognized values, which is the single case
            // reported here.
            var source = NormalizeSource(grepArgs.Source);
            if (source == null)
                return new ToolCallResult { Error = "Invalid source. Use 'all', 'documents', or 'task-attachments'." };

            // Both flags are true for 'all'; 'documents' clears the attachment flag and
            // 'task-attachments' clears the document flag.
            bool searchAgentDocuments = !string.Equals(source, SourceTaskAttachments, StringComparison.Ordinal);
            bool searchTaskAttachments = !string.Equals(source, SourceAgentDocuments, StringComparison.Ordinal);
            bool hasAssociatedTask = TaskFunctionUserContextHelper.HasAssociatedTask(context.Agent);

            bool useRegex = grepArgs.UseRegex ?? false;
            bool caseInsensitive = grepArgs.CaseInsensitive ?? false;

            // Example: null gives 50, -3 gives 50, 120 stays 120 and 500 becomes 200.
            var maxMatches = grepArgs.MaxMatches ?? DefaultMaxMatches;
            if (maxMatches <= 0) maxMatches = DefaultMaxMatches;
            if (maxMatches > MaxMaxMatches) maxMatches = MaxMaxMatches;

            // Example: Clamp turns -2 into 0 and 9 into 5.
            var contextBefore = Clamp(grepArgs.ContextBefore ?? 0, 0, MaxContextLines);
            var contextAfter = Clamp(grepArgs.ContextAfter ?? 0, 0, MaxContextLines);

            // An unparsable documentId or attachmentId stops the call with an error instead of
            // widening the search to every file.
            Guid? restrictDocId = null;
            if (!string.IsNullOrWhiteSpace(grepArgs.DocumentId))
            {
                if (!Guid.TryParse(grepArgs.DocumentId, out var parsedDocId))
                    return new ToolCallResult { Error = "Invalid documentId GUID." };
                restrictDocId = parsedDocId;
            }

            Guid? restrictAttachmentId = null;
            if (!string.IsNullOrWhiteSpace(grepArgs.AttachmentId))
            {
                if (!Guid.TryParse(grepArgs.AttachmentId, out var parsedAttachmentId))
                    return new ToolCallResult { Error = "Invalid attachmentId GUID." };
                restrictAttachmentId = parsedAttachmentId;
            }

            // ResolveTaskId lets an explicit taskId argument take precedence over the agent's
            // associated task; when neither yields a value, taskId stays null and only
            // attachmentId can select attachments.
            Guid? associatedTaskId = hasAssociatedTask
                ? TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context)
                : null;
            Guid? taskId = ResolveTaskId(grepArgs.TaskId, associatedTaskId);
            if (!string.IsNullOrWhiteSpace(grepArgs.TaskId) && !taskId.HasValue)
                return new ToolCallResult { Error = "Invalid taskId GUID." };

            // Without an associated task, an explicit attachment scope or any attachment-only
            // filter is an error. The default 'all' scope instead searches agent documents only,
            // because the attachment phase below also requires hasAssociatedTask.
            if (!hasAssociatedTask &&
                (
                    string.Equals(source, SourceTaskAttachments, StringComparison.Ordinal) ||
                    restrictAttachmentId.HasValue ||
                    !string.IsNullOrWhiteSpace(grepArgs.TaskId) ||
                    !string.IsNullOrWhiteSpace(grepArgs.FileName)
                ))
            {
                return new ToolCallResult { Error = "Task attachment search requires an agent associated with a task." };
            }

            Regex? regex = null;
            // The regex is built once here and reused for every line of every file;
            // caseInsensitive adds IgnoreCase, while literal search uses an OrdinalIgnoreCase
            // comparison instead.
            if (useRegex)
            {
                try
                {
                    var options = RegexOptions.Compiled;
                    if (caseInsensitive) options |= RegexOptions.IgnoreCase;

                    regex = new Regex(grepArgs.Pattern!, options);
                }
                catch (Exception ex)
                {
                    // A malformed pattern makes the Regex constructor throw, and its message is
                    // returned so the expression can be corrected.
                    return new ToolCallResult { Error = "Invalid regex pattern: " + ex.Message };
                }
            }

            // Loaded even when only attachments are searched; a null from the repository is
            // treated as no documents.
            var docs = await _documentRepository.GetDocumentsForAgentAsync(context.Agent.Id)
                       ?? new List<AgentDocument>();

            var resultDocs = new List<GrepDocumentResultDto>();
            // These are shared across both phases: matchesReturned counts stored matches against
            // maxMatches, and once truncated is set by the size cap no further files are searched.
            var matchesReturned = 0;
            var truncated = false;
            int documentsScanned = 0;
            int documentsWithMatches = 0;
            int taskAttachmentsScanned = 0;
            int taskAttachmentsWithMatches = 0;

            if (searchAgentDocuments)
            {
                // documentId narrows only this phase and has no effect on attachments.
                if (restrictDocId.HasValue)
                    docs = docs.Where(d => d.Id == restrictDocId.Value).ToList();
                // Counts every document left after the documentId filter, including images,
                // documents without text, and ones never reached once the budget runs out.
                documentsScanned = docs.Count;

                foreach (var doc in docs)
                {
                    // Stops before the next file once the shared budget is spent or the size cap
                    // was hit; images are recognized by content type or file extension and
                    // skipped.
                    if (matchesReturned >= maxMatches || truncated) break;
                    if (IsImageFile(doc.ContentType, doc.FileName)) continue;
                    var text = doc.ExtractedText;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // Each file gets only the remaining budget plus the size already used by
                    // earlier results, so limits hold across files: with maxMatches 50 and 30
                    // matches stored, this file can store at most 20.
                    var docResult = SearchText(
                        text,
                        grepArgs.Pattern!,
                        useRegex,
                        caseInsensitive,
                        regex,
                        contextBefore,
                        contextAfter,
                        maxMatchesRemaining: maxMatches - matchesReturned,
                        baseSize: EstimateSize(resultDocs, null)
                    );

                    // Files without any match add nothing to the output or to
                    // documentsWithMatches.
                    if (docResult.MatchCount <= 0) continue;

                    documentsWithMatches++;
                    resultDocs.Add(new GrepDocumentResultDto
                    {
                        SourceType = ResultSourceAgentDocument,
                        DocumentId = doc.Id.ToString(),
                        FileName = doc.FileName,
                        ContentType = doc.ContentType,
                        FileSize = doc.FileSize,
                        Matches = docResult.MatchCount,
                        Results = docResult.Results
                    });

                    // Adds the stored matches rather than MatchCount, because MatchCount can
                    // include matches seen after storage stopped.
                    matchesReturned += docResult.Results.Count;
                    truncated = truncated || docResult.Truncated;
                }
            }

            // Attachments are searched only after documents and only while budget and size room
            // remain, so a request that fills maxMatches from documents never loads any
            // attachment.
            if (searchTaskAttachments && hasAssociatedTask && matchesReturned < maxMatches && !truncated)
            {
                // This username and these role names are passed to every task service call made
                // for attachment selection and download.
                var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
                var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
                var attachmentsResult = await GetAttachmentsToSearchAsync(
                    taskId,
                    restrictAttachmentId,
                    grepArgs.FileName,
                    username,
                    roleNames);
                // A selection error, such as an attachment that cannot be loaded or belongs to
                // another task, fails the whole call and discards any document matches already
                // collected.
                if (!string.IsNullOrWhiteSpace(attachmentsResult.Error))
                    return new ToolCallResult { Error = attachmentsResult.Error };

                // Counts every attachment selected, including ones later skipped as images, empty,
                // or failing extraction.
                taskAttachmentsScanned = attachmentsResult.Attachments.Count;

                foreach (var attachment in attachmentsResult.Attachments)
                {
                    if (matchesReturned >= maxMatches || truncated) break;
                    if (IsImageFile(attachment.FileType, attachment.FileName)) continue;
                    // Attachments without bytes are skipped before the extractor is called.
                    if (attachment.FileContent == null || attachment.FileContent.Length == 0) continue;

                    string extractedText;
                    // Extraction runs again on every call. A failure is logged as a warning and
                    // only that attachment is skipped, so one unreadable file does not end the
                    // search.
                    try
                    {
                        extractedText = await _textExtractor.ExtractTextAsync(
                            attachment.FileContent,
                            attachment.FileType,
                            attachment.FileName);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn<GrepAgentDocumentFunction>(
                            $"Failed to extract text from task attachment {attachment.AttachmentId}: {ex.Message}");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(extractedText)) continue;

                    var attachmentResult = SearchText(
                        extractedText,
                        grepArgs.Pattern!,
                        useRegex,
                        caseInsensitive,
                        regex,
                        contextBefore,
                        contextAfter,
                        maxMatchesRemaining: maxMatches - matchesReturned,
                        baseSize: EstimateSize(resultDocs, null)
                    );

                    if (attachmentResult.MatchCount <= 0) continue;

                    // The result records both the attachment id and the task it belongs to, which
                    // can differ from the associated task when taskId was given.
                    taskAttachmentsWithMatches++;
                    resultDocs.Add(new GrepDocumentResultDto
                    {
                        SourceType = ResultSourceTaskAttachment,
                        AttachmentId = attachment.AttachmentId.ToString(),
                        TaskId = attachment.TaskId.ToString(),
                        FileName = attachment.FileName,
                        ContentType = attachment.FileType,
                        FileSize = attachment.FileSize,
                        Matches = attachmentResult.MatchCount,
                        Results = attachmentResult.Results
                    });

                    matchesReturned += attachmentResult.Results.Count;
                    truncated = truncated || attachmentResult.Truncated;
                }
            }

            // The echoed settings are the effective values after defaults and clamping, so a
            // request for 500 matches reports MaxMatches 200.
            var payload = new GrepAgentDocumentResultDto
            {
                AgentId = context.Agent.Id.ToString(),
                Source = source,
                Pattern = grepArgs.Pattern,
                UseRegex = useRegex,
                CaseInsensitive = caseInsensitive,
                MaxMatches = maxMatches,
                ContextBefore = contextBefore,
                ContextAfter = contextAfter,
                DocumentsScanned = documentsScanned,
                DocumentsWithMatches = documentsWithMatches,
                TaskAttachmentsScanned = taskAttachmentsScanned,
                TaskAttachmentsWithMatches = taskAttachmentsWithMatches,
                MatchesReturned = matchesReturned,
                Truncated = truncated,
                Documents = resultDocs
            };

            return new ToolCallResult { Json = JsonConvert.SerializeObject(payload, Formatting.Indented) };
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including ones from the repository, the task service or
            // argument parsing, is logged and returned as an error carrying its message.
            TraceLog.Error<GrepAgentDocumentFunction>("Error grepping agent documents or task attachments", ex);
            return new ToolCallResult { Error = "Failed to grep agent documents or task attachments: " + ex.Message };
        }
    }

    /// <summary>
    /// Chooses the attachments to scan, each loaded through GetAttachmentForDownloadAsync, whose
    /// FileContent the caller extracts text from. An attachmentId takes precedence: fileName is
    /// then ignored, and taskId only checks ownership. Without attachmentId or taskId the list is
    /// empty, which is not an error.
    /// </summary>
    private async Task<TaskAttachmentSearchResult> GetAttachmentsToSearchAsync(
        Guid? taskId,
        Guid? attachmentId,
        string? fileName,
        string? username,
        IEnumerable<string> roleNames)
    {
        if (attachmentId.HasValue)
        {
            // A null result is reported as not found or access denied, because the two cases are
            // not told apart here.
            var attachment = await _taskService.GetAttachmentForDownloadAsync(attachmentId.Value, username, roleNames);
            if (attachment == null)
                return new TaskAttachmentSearchResult { Error = "Task attachment not found or access denied." };
            if (taskId.HasValue && attachment.TaskId != taskId.Value)
                return new TaskAttachmentSearchResult { Error = "attachmentId does not belong to the provided taskId." };

            return new TaskAttachmentSearchResult { Attachments = new List<TaskAttachment> { attachment } };
        }

        if (!taskId.HasValue)
            return new TaskAttachmentSearchResult { Attachments = new List<TaskAttachment>() };

        // A null list from the service is treated as empty.
        var attachments = await _taskService.GetAttachmentsAsync(taskId.Value, username, roleNames)
                          ?? new List<TaskAttachment>();

        // Example: a trimmed fileName of 'report' against 'Report', 'report-final.pdf' and
        // 'notes.txt' keeps only 'Report' as a case-insensitive exact match. Without that exact
        // match, 'report-final.pdf' would be kept as a partial match.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var requestedFileName = fileName.Trim();
            var exactMatches = attachments
                .Where(a => !string.IsNullOrWhiteSpace(a.FileName) &&
                            a.FileName.Equals(requestedFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            attachments = exactMatches.Count > 0
                ? exactMatches
                : attachments.Where(a => !string.IsNullOrWhiteSpace(a.FileName) &&
                                         a.FileName.IndexOf(requestedFileName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
        }

        // Each listed attachment is fetched again for download, one call at a time; any for which
        // the service returns null is dropped without an error.
        var downloadableAttachments = new List<TaskAttachment>();
        foreach (var attachment in attachments)
        {
            var downloadableAttachment = await _taskService.GetAttachmentForDownloadAsync(
                attachment.AttachmentId,
                username,
                roleNames);
            if (downloadableAttachment != null)
                downloadableAttachments.Add(downloadableAttachment);
        }

        return new TaskAttachmentSearchResult { Attachments = downloadableAttachments };
    }

    /// <summary>
    /// Example: Clamp(9, 0, 5) is 5, Clamp(-2, 0, 5) is 0 and Clamp(3, 0, 5) is 3.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    /// <summary>
    /// A taskId that parses wins; a blank or unparsable one falls back to the associated task id,
    /// which may itself be null.
    /// </summary>
    private static Guid? ResolveTaskId(string? taskIdArg, Guid? associatedTaskId)
    {
        if (!string.IsNullOrWhiteSpace(taskIdArg) && Guid.TryParse(taskIdArg, out var parsedTaskId))
            return parsedTaskId;

        return associatedTaskId;
    }

    /// <summary>
    /// Blank input defaults to 'all'. Matching is case-insensitive after trimming, so ' Agent-Docs
    /// ' becomes 'documents' and 'attachments' becomes 'task-attachments'; anything else returns
    /// null.
    /// </summary>
    private static string? NormalizeSource(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return SourceAll;

        switch (source.Trim().ToLowerInvariant())
        {
            case SourceAll: return SourceAll;
            case SourceAgentDocuments:
            case "agent-documents":
            case "agent-docs":
                return SourceAgentDocuments;
            case SourceTaskAttachments:
            case "attachments":
                return SourceTaskAttachments;
            default:
                return null;
        }
    }

    /// <summary>
    /// In regex mode a null line is tested as an empty string, while in literal mode a null line
    /// never matches. Literal comparisons are ordinal, with OrdinalIgnoreCase when caseInsensitive
    /// is set.
    /// </summary>
    private static bool LineMatches(string? line, string pattern, bool useRegex, bool caseInsensitive, Regex? regex)
    {
        if (useRegex)
            return regex != null && regex.IsMatch(line ?? string.Empty);

        if (line == null) return false;
        return caseInsensitive
            ? line.IndexOf(pattern ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0
            : line.IndexOf(pattern ?? string.Empty, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// A longer line keeps its first 4,000 characters and gets an ellipsis character appended, so a
    /// 4,500-character line becomes 4,001 characters long.
    /// </summary>
    private static string TruncateLine(string? line)
    {
        var s = line ?? string.Empty;
        return s.Length > MaxCharsPerLine ? s.Substring(0, MaxCharsPerLine) + "…" : s;
    }

    /// <summary>
    /// A content type starting with 'image/' decides at once. Otherwise the lowercased file name is
    /// checked against a fixed list of image extensions, so 'SCAN.TIF' counts as an image and a
    /// name without an extension does not.
    /// </summary>
    private static bool IsImageFile(string? contentType, string? fileName)
    {
        if (!string.IsNullOrWhiteSpace(contentType) &&
            contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        var ext = fileName.ToLowerInvariant();
        return ext.EndsWith(".png") || ext.EndsWith(".jpg") || ext.EndsWith(".jpeg") ||
               ext.EndsWith(".gif") || ext.EndsWith(".webp") || ext.EndsWith(".bmp") || ext.EndsWith(".tiff") || ext.EndsWith(".tif");
    }

    /// <summary>
    /// Approximates output size as the summed lengths of the identifying strings of existing
    /// results, plus the Line, Before and After strings of their matches and of currentDocMatches.
    /// File sizes, counts and JSON formatting are left out, and every call rescans everything
    /// passed in.
    /// </summary>
    private static int EstimateSize(List<GrepDocumentResultDto> existing, List<GrepMatchDto>? currentDocMatches)
    {
        int size = 0;
        foreach (var d in existing)
        {
            size += (d.SourceType?.Length ?? 0) +
                    (d.FileName?.Length ?? 0) +
                    (d.DocumentId?.Length ?? 0) +
                    (d.AttachmentId?.Length ?? 0) +
                    (d.TaskId?.Length ?? 0) +
                    (d.ContentType?.Length ?? 0);
            if (d.Results != null)
            {
                foreach (var m in d.Results)
                {
                    size += m.Line?.Length ?? 0;
                    if (m.Before != null) size += m.Before.Sum(x => x?.Length ?? 0);
                    if (m.After != null) size += m.After.Sum(x => x?.Length ?? 0);
                }
            }
        }

        if (currentDocMatches != null)
        {
            foreach (var m in currentDocMatches)
            {
                size += m.Line?.Length ?? 0;
                if (m.Before != null) size += m.Before.Sum(x => x?.Length ?? 0);
                if (m.After != null) size += m.After.Sum(x => x?.Length ?? 0);
            }
        }

        return size;
    }

    /// <summary>
    /// Reads the text line by line, counts every matching line and stores up to maxMatchesRemaining
    /// of them with Before and After context, each line written as 'lineNumber|text'. Storage stops
    /// when the budget is full or when baseSize plus stored matches exceeds MaxCharsReturned. The
    /// scan then ends once no stored match still waits for after-lines, so MatchCount can be lower
    /// than the total number of matches in the text.
    /// </summary>
    private static SearchTextResult SearchText(
        string text,
        string pattern,
        bool useRegex,
        bool caseInsensitive,
        Regex? regex,
        int contextBefore,
        int contextAfter,
        int maxMatchesRemaining,
        int baseSize)
    {
        var results = new List<GrepMatchDto>();
        int matchCount = 0;
        bool truncated = false;

        // A non-positive budget stores nothing. The queue keeps at most contextBefore recent
        // lines, and pendingAfter pairs each stored match with the number of after-lines it is
        // still owed.
        var maxToStore = maxMatchesRemaining > 0 ? maxMatchesRemaining : 0;
        // Pre-size context buffer.
        var buffer = new Queue<(int lineNumber, string line)>(contextBefore + 1);
        // Track pending matches awaiting after-lines.
        var pendingAfter = new List<(GrepMatchDto match, int remainingAfter)>();

        // ReadLine splits on \n, \r or \r\n, and line numbers start at 1.
        using var sr = new StringReader(text);
        string? raw;
        int lineNumber = 0;

        while ((raw = sr.ReadLine()) != null)
        {
            lineNumber++;
            var line = TruncateLine(raw);

            // Feed pending after-context.
            if (pendingAfter.Count > 0 && contextAfter > 0)
            {
                // Iterates backwards so RemoveAt skips no entry. Each pending match receives the
                // current line, even when that line is itself a match, and runs before the match
                // check so a line never lands in its own After list.
                for (int i = pendingAfter.Count - 1; i >= 0; i--)
                {
                    var (m, need) = pendingAfter[i];
                    if (need > 0)
                    {
                        m.After.Add($"{lineNumber}|{line}");
                        need--;
                        pendingAfter[i] = (m, need);
                    }

                    if (need <= 0)
                        pendingAfter.RemoveAt(i);
                }
            }

            // Detect match.
            if (LineMatches(line, pattern, useRegex, caseInsensitive, regex))
            {
                // Counts every matching line read, whether or not it is stored, so MatchCount can
                // exceed the stored results.
                matchCount++;

                if (results.Count < maxToStore && !truncated)
                {
                    var match = new GrepMatchDto
                    {
                        LineNumber = lineNumber,
                        Line = $"{lineNumber}|{line}",
                        Before = buffer.Select(b => $"{b.lineNumber}|{b.line}").ToList(),
                        After = new List<string>()
                    };

                    if (contextAfter > 0)
                        pendingAfter.Add((match, contextAfter));

                    results.Add(match);

                    // Size cap.
                    var approx = baseSize + EstimateSize(new List<GrepDocumentResultDto>(), results);
                    // The match that crosses the cap is still kept and then truncated is set, so
                    // output can exceed MaxCharsReturned by one match plus its context;
                    // after-lines still owed are added as well.
                    if (approx > MaxCharsReturned)
                        truncated = true;
                }
            }

            // Add to buffer.
            if (contextBefore > 0)
            {
                // The line is enqueued after the match check, and then the queue is trimmed to the
                // last contextBefore lines.
                buffer.Enqueue((lineNumber, line));
                while (buffer.Count > contextBefore) buffer.Dequeue();
            }

            if ((truncated || results.Count >= maxToStore) && pendingAfter.Count == 0)
                break;
        }

        return new SearchTextResult
        {
            MatchCount = matchCount,
            Results = results,
            Truncated = truncated
        };
    }

    /// <summary>
    /// Deserialization target for the tool arguments; every property is nullable so that an omitted
    /// argument can be told apart from a given value and defaulted in ExecuteAsync.
    /// </summary>
    [PreserveNames]
    public class GrepAgentDocumentArgs
    {
        [JsonProperty("source")] public string? Source { get; set; }
        [JsonProperty("pattern")] public string? Pattern { get; set; }
        [JsonProperty("documentId")] public string? DocumentId { get; set; }
        [JsonProperty("taskId")] public string? TaskId { get; set; }
        [JsonProperty("attachmentId")] public string? AttachmentId { get; set; }
        [JsonProperty("fileName")] public string? FileName { get; set; }
        [JsonProperty("useRegex")] public bool? UseRegex { get; set; }
        [JsonProperty("caseInsensitive")] public bool? CaseInsensitive { get; set; }
        [JsonProperty("maxMatches")] public int? MaxMatches { get; set; }
        [JsonProperty("contextBefore")] public int? ContextBefore { get; set; }
        [JsonProperty("contextAfter")] public int? ContextAfter { get; set; }
    }

    /// <summary>
    /// One stored matching line; Line, Before and After hold 'lineNumber|text' strings, Before in
    /// file order, and After fills in as later lines are read.
    /// </summary>
    [PreserveNames]
    public class GrepMatchDto
    {
        public int LineNumber { get; set; }
        public string? Line { get; set; }
        public List<string>? Before { get; set; }
        public List<string>? After { get; set; }
    }

    /// <summary>
    /// Result for one agent document or task attachment. DocumentId is set only for documents,
    /// AttachmentId and TaskId only for attachments, and Matches can exceed the number of Results.
    /// </summary>
    [PreserveNames]
    public class GrepDocumentResultDto
    {
        public string? SourceType { get; set; }
        public string? DocumentId { get; set; }
        public string? AttachmentId { get; set; }
        public string? TaskId { get; set; }
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
        public long FileSize { get; set; }
        public int Matches { get; set; }
        public List<GrepMatchDto>? Results { get; set; }
    }

    /// <summary>
    /// Top-level payload. MatchesReturned is the number of stored matches across all files, and
    /// Truncated is set only when the size cap was hit, not when the match budget ran out.
    /// </summary>
    [PreserveNames]
    public class GrepAgentDocumentResultDto
    {
        public string? AgentId { get; set; }
        public string? Source { get; set; }
        public string? Pattern { get; set; }
        public bool UseRegex { get; set; }
        public bool CaseInsensitive { get; set; }
        public int MaxMatches { get; set; }
        public int ContextBefore { get; set; }
        public int ContextAfter { get; set; }
        public int DocumentsScanned { get; set; }
        public int DocumentsWithMatches { get; set; }
        public int TaskAttachmentsScanned { get; set; }
        public int TaskAttachmentsWithMatches { get; set; }
        public int MatchesReturned { get; set; }
        public bool Truncated { get; set; }
        public List<GrepDocumentResultDto>? Documents { get; set; }
    }

    /// <summary>
    /// SearchText always assigns Results, which is why the property starts out as null!.
    /// </summary>
    private sealed class SearchTextResult
    {
        public int MatchCount { get; set; }
        public List<GrepMatchDto> Results { get; set; } = null!;
        public bool Truncated { get; set; }
    }

    /// <summary>
    /// Either Error is set and the whole call fails, or Attachments holds the loaded attachments to
    /// scan, which may be an empty list.
    /// </summary>
    private sealed class TaskAttachmentSearchResult
    {
        public List<TaskAttachment> Attachments { get; set; } = new();
        public string? Error { get; set; }
    }
}
