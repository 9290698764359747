/*
 * Searches the text of an agent's uploaded documents and of the task attachments the caller may
 * download, line by line, for a literal or regex pattern, and returns the matching lines with
 * optional context as JSON. ExecuteAsync validates and clamps the arguments and builds any regex
 * once. It then scans agent documents, using their stored extracted text, and then task
 * attachments, extracting their text on demand; each text goes through SearchText. A single match
 * budget and a running size estimate are shared across all sources, and once either is used up the
 * remaining sources are skipped. GetAttachmentsToSearchAsync picks attachments by id, task and
 * filename, and keeps only those the task service returns for download under the caller's username
 * and roles.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;
using Ixrovik.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Holds only the injected services between calls; every ExecuteAsync call builds its own
    /// counters and result lists.
    /// </summary>
    public class GrepAgentDocumentFunction : BaseAgentFunction
    {
        private readonly IAgentDocumentRepository _documentRepository;
        private readonly ITaskService _taskService;
        private readonly IDocumentTextExtractor _textExtractor;

        /// <summary>
        /// Used when maxMatches is missing, zero or negative.
        /// </summary>
        private const int DefaultMaxMatches = 50;
        /// <summary>
        /// Upper bound on the matching lines returned across all documents and attachments in one
        /// call.
        /// </summary>
        private const int MaxMaxMatches = 200;
        private const int MaxContextLines = 5;
        /// <summary>
        /// Character budget checked against EstimateSize, which counts only string field lengths,
        /// so the serialized JSON is larger than this number.
        /// </summary>
        private const int MaxCharsReturned = 120 * 1000;
        /// <summary>
        /// Each line is cut to this length before it is matched, so text beyond 4000 characters on
        /// one line can neither match nor be returned.
        /// </summary>
        private const int MaxCharsPerLine = 4000;
        /// <summary>
        /// Canonical scope values that NormalizeSource returns; they are also echoed back in the
        /// result's Source field.
        /// </summary>
        private const string SourceAll = "all";
        private const string SourceAgentDocuments = "documents";
        private const string SourceTaskAttachments = "task-attachments";
        /// <summary>
        /// Tags written to each result entry's SourceType, so the caller can tell which id fields
        /// are set.
        /// </summary>
        private const string ResultSourceAgentDocument = "agent-document";
        private const string ResultSourceTaskAttachment = "task-attachment";

        public GrepAgentDocumentFunction(
            IAgentDocumentRepository documentRepository,
            ITaskService taskService,
            IDocumentTextExtractor textExtractor,
            Ixrovik.ITraceLog traceLog)
            : base(traceLog)
        {
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
            _taskService = taskService ?? throw new ArgumentNullException(nameof(taskService));
            _textExtractor = textExtractor ?? throw new ArgumentNullException(nameof(textExtractor));
        }

        public override string FunctionName => "grep-agent-document";

        public override string Description => "Searches within uploaded agent document text and accessible task attachment text, returning matching lines with optional context. Agent document IDs are not content item or media ids.";

        public override string DefaultFolderName => "Research";

        /// <summary>
        /// Only pattern is required; every other argument has a default, which ExecuteAsync
        /// applies.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    { "pattern", new GptFunctionParameter { type = "string", description = "Required. Text to search for (literal by default unless useRegex=true)." } },
                    { "source", new GptFunctionParameter { type = "string", description = "Optional. Search scope: 'all' (default), 'documents', or 'task-attachments'." } },
                    { "documentId", new GptFunctionParameter { type = "string", description = "Optional. Restrict agent-document search to a single agent document GUID. This is not a content item or media id." } },
                    { "taskId", new GptFunctionParameter { type = "string", description = "Optional. Restrict task-attachment search to a specific task GUID. Defaults to the current task when the agent is task-associated." } },
                    { "attachmentId", new GptFunctionParameter { type = "string", description = "Optional. Restrict task-attachment search to a single attachment GUID." } },
                    { "fileName", new GptFunctionParameter { type = "string", description = "Optional. Restrict task-attachment search to attachments whose filename matches this value (exact match first, otherwise partial match)." } },
                    { "useRegex", new GptFunctionParameter { type = "boolean", description = "Optional. If true, treat pattern as a .NET regular expression. Default false." } },
                    { "caseInsensitive", new GptFunctionParameter { type = "boolean", description = "Optional. If true, search case-insensitively. Default false." } },
                    { "maxMatches", new GptFunctionParameter { type = "integer", description = $"Optional. Maximum number of matching lines to return (default {DefaultMaxMatches}, max {MaxMaxMatches})." } },
                    { "contextBefore", new GptFunctionParameter { type = "integer", description = $"Optional. Number of context lines before each match (default 0, max {MaxContextLines})." } },
                    { "contextAfter", new GptFunctionParameter { type = "integer", description = $"Optional. Number of context lines after each match (default 0, max {MaxContextLines})." } }
                },
                required = new List<string> { "pattern" }
            };
            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Returns null while isComplete is false, before any argument is parsed.
            if (!isComplete)
            {
                return null;
            }

            if (context?.Agent == null)
            {
                return new ToolCallResult { Error = "Agent context not available." };
            }

            if (string.IsNullOrWhiteSpace(args))
            {
                return new ToolCallResult { Error = "Missing arguments." };
            }

            try
            {
                // A null parse result and a blank pattern both produce the same error; the pattern
                // itself is not trimmed.
                var grepArgs = ParseFunctionArgs<GrepAgentDocumentArgs>(args);
                if (grepArgs == null || string.IsNullOrWhiteSpace(grepArgs.Pattern))
                {
                    return new ToolCallResult { Error = "Missing required parameter: pattern." };
                }

                // Unrecognised scope strings come back as null and are rejected here rather than
                // treated as "all".
                var source = NormalizeSource(grepArgs.Source);
                if (source == null)
                {
                    return new ToolCallResult { Error = "Invalid source. Use 'all', 'documents', or 'task-attachments'." };
                }

                // "all" sets both flags, "documents" sets only the first, and "task-attachments"
                // sets only the second.
                var searchAgentDocuments = !string.Equals(source, SourceTaskAttachments, StringComparison.Ordinal);
                var searchTaskAttachments = !string.Equals(source, SourceAgentDocuments, StringComparison.Ordinal);
                var hasAssociatedTask = TaskFunctionUserContextHelper.HasAssociatedTask(context.Agent);

                bool useRegex = grepArgs.UseRegex ?? false;
                bool caseInsensitive = grepArgs.CaseInsensitive ?? false;

                // For example, 0 or -5 becomes 50, 500 becomes 200, and 30 stays 30.
                int maxMatches = grepArgs.MaxMatches ?? DefaultMaxMatches;
                if (maxMatches <= 0) maxMatches = DefaultMaxMatches;
                if (maxMatches > MaxMaxMatches) maxMatches = MaxMaxMatches;

                // For example, -3 becomes 0 and 9 becomes 5.
                int contextBefore = Clamp(grepArgs.ContextBefore ?? 0, 0, MaxContextLines);
                int contextAfter = Clamp(grepArgs.ContextAfter ?? 0, 0, MaxContextLines);

                // A documentId that is present but not a GUID is an error rather than being
                // ignored; a valid one only filters agent documents.
                Guid? restrictDocId = null;
                if (!string.IsNullOrWhiteSpace(grepArgs.DocumentId))
                {
                    if (!Guid.TryParse(grepArgs.DocumentId, out var parsedDocId))
                    {
                        return new ToolCallResult { Error = "Invalid documentId GUID." };
                    }
                    restrictDocId = parsedDocId;
                }

                // attachmentId is used only on the task attachment path, where it takes precedence
                // over taskId listing and fileName filtering.
                Guid? restrictAttachmentId = null;
                if (!string.IsNullOrWhiteSpace(grepArgs.AttachmentId))
                {
                    if (!Guid.TryParse(grepArgs.AttachmentId, out var parsedAttachmentId))
                    {
                        return new ToolCallResult { Error = "Invalid attachmentId GUID." };
                    }
                    restrictAttachmentId = parsedAttachmentId;
                }

                var associatedTaskId = hasAssociatedTask
                    ? TaskFunctionUserContextHelper.ResolveAssociatedTaskId(context)
                    : null;

                // ResolveTaskId prefers a parseable taskId argument and otherwise falls back to
                // the associated task, which may itself be null.
                var taskId = ResolveTaskId(grepArgs.TaskId, associatedTaskId);
                if (!string.IsNullOrWhiteSpace(grepArgs.TaskId) && taskId == null)
                {
                    return new ToolCallResult { Error = "Invalid taskId GUID." };
                }

                // Without an associated task, any attachment-specific argument is an error; a
                // plain "all" search continues and covers agent documents only.
                if (!hasAssociatedTask && (
                    string.Equals(source, SourceTaskAttachments, StringComparison.Ordinal) ||
                    restrictAttachmentId != null ||
                    !string.IsNullOrWhiteSpace(grepArgs.TaskId) ||
                    !string.IsNullOrWhiteSpace(grepArgs.FileName)))
                {
                    return new ToolCallResult { Error = "Task attachment search requires an agent associated with a task." };
                }

                // The regex is built once and shared by every document; for literal search it
                // stays null and LineMatches handles case folding itself.
                Regex regex = null;
                if (useRegex)
                {
                    try
                    {
                        var options = RegexOptions.Compiled;
                        if (caseInsensitive) options |= RegexOptions.IgnoreCase;
                        regex = new Regex(grepArgs.Pattern, options);
                    }
                    catch (Exception rex)
                    {
                        // Construction errors, such as an unbalanced "a(b", are reported with the
                        // exception message instead of reaching the outer catch.
                        return new ToolCallResult { Error = "Invalid regex pattern: " + rex.Message };
                    }
                }

                // A null repository result is treated as an empty list.
                var docs = await _documentRepository.GetDocumentsForAgentAsync(context.Agent.Id) ?? new List<AgentDocument>();

                var resultDocs = new List<GrepDocumentResultDto>();
                int matchesReturned = 0;
                bool truncated = false;
            // These counters stay 0 for a branch that does not run, and are reported as-is in the
            // result.
            int documentsScanned = 0;
            int documentsWithMatches = 0;
            int taskAttachmentsScanned = 0;
            int taskAttachmentsWithMatches = 0;

            if (searchAgentDocuments)
            {
                if (restrictDocId.HasValue)
                {
                    // An unknown documentId leaves the list empty, so zero documents are scanned
                    // and no error is raised.
                    docs = docs.Where(d => d.Id == restrictDocId.Value).ToList();
                }

                // Counts documents after the id filter, including images and empty-text documents
                // that the loop skips.
                documentsScanned = docs.Count;

                foreach (var doc in docs)
                {
                    // The budget is shared across documents, so once an earlier document uses it
                    // up, the later ones are not read.
                    if (matchesReturned >= maxMatches || truncated) break;

                    if (IsImageFile(doc.ContentType, doc.FileName))
                    {
                        continue;
                    }

                    // Agent documents use their stored extracted text; no extractor call is made
                    // on this path.
                    var text = doc.ExtractedText;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    // The remaining budget and the size of all prior results are passed in, so
                    // SearchText can stop partway through a document; EstimateSize walks every
                    // earlier result again on each call.
                    var searchResult = SearchText(
                        text,
                        grepArgs.Pattern,
                        useRegex,
                        caseInsensitive,
                        regex,
                        contextBefore,
                        contextAfter,
                        maxMatches - matchesReturned,
                        EstimateSize(resultDocs, null));

                    // Documents without matches are left out of Documents but are still counted in
                    // documentsScanned.
                    if (searchResult.MatchCount <= 0)
                    {
                        continue;
                    }

                    documentsWithMatches++;

                    resultDocs.Add(new GrepDocumentResultDto
                    {
                        SourceType = ResultSourceAgentDocument,
                        DocumentId = doc.Id.ToString(),
                        FileName = doc.FileName,
                        ContentType = doc.ContentType,
                        FileSize = doc.FileSize,
                        Matches = searchResult.MatchCount,
                        Results = searchResult.Results
                    });

                    // Uses the returned count, which for the positive budgets passed here equals
                    // MatchCount; truncated stays true once it is set.
                    matchesReturned += searchResult.Results.Count;
                    truncated = truncated || searchResult.Truncated;
                }
            }

            // Attachments are searched only while budget remains and the size cap has not been hit
            // after the document pass.
            if (searchTaskAttachments && hasAssociatedTask && matchesReturned < maxMatches && !truncated)
            {
                // The username and role names are passed to every task service call, which decides
                // what the caller may see.
                var username = TaskFunctionUserContextHelper.ResolveUsername(user, context);
                var roleNames = TaskFunctionUserContextHelper.ResolveRoleNames(username);
                var taskAttachmentsResult = await GetAttachmentsToSearchAsync(taskId, restrictAttachmentId, grepArgs.FileName, username, roleNames);
                // A lookup error ends the whole call, and any document matches already collected
                // are dropped.
                if (!string.IsNullOrWhiteSpace(taskAttachmentsResult.Error))
                {
                    return new ToolCallResult { Error = taskAttachmentsResult.Error };
                }

                // Counts only the attachments the download lookup returned, before images and
                // empty content are skipped.
                taskAttachmentsScanned = taskAttachmentsResult.Attachments.Count;

                foreach (var attachment in taskAttachmentsResult.Attachments)
                {
                    if (matchesReturned >= maxMatches || truncated)
                    {
                        break;
                    }

                    // Images, and attachments without content bytes, are skipped before any text
                    // extraction.
                    if (IsImageFile(attachment.FileType, attachment.FileName) || attachment.FileContent == null || attachment.FileContent.Length == 0)
                    {
                        continue;
                    }

                    string text;
                    // An extraction failure is logged and only that attachment is skipped; the
                    // search continues with the rest.
                    try
                    {
                        text = await _textExtractor.ExtractTextAsync(attachment.FileContent, attachment.FileType, attachment.FileName);
                    }
                    catch (Exception exTextExtract)
                    {
                        TraceLog.Warn<GrepAgentDocumentFunction>($"Failed to extract text from task attachment {attachment.AttachmentId}: {exTextExtract.Message}");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    var searchResult = SearchText(
                        text,
                        grepArgs.Pattern,
                        useRegex,
                        caseInsensitive,
                        regex,
                        contextBefore,
                        contextAfter,
                        maxMatches - matchesReturned,
                        EstimateSize(resultDocs, null));

                    if (searchResult.MatchCount <= 0)
                    {
                        continue;
                    }

                    taskAttachmentsWithMatches++;

                    resultDocs.Add(new GrepDocumentResultDto
                    {
                        SourceType = ResultSourceTaskAttachment,
                        AttachmentId = attachment.AttachmentId.ToString(),
                        TaskId = attachment.TaskId.ToString(),
                        FileName = attachment.FileName,
                        ContentType = attachment.FileType,
                        FileSize = attachment.FileSize,
                        Matches = searchResult.MatchCount,
                        Results = searchResult.Results
                    });

                    matchesReturned += searchResult.Results.Count;
                    truncated = truncated || searchResult.Truncated;
                }
            }

                // Echoes the effective settings after defaulting and clamping, not the raw
                // arguments.
                var resultObj = new GrepAgentDocumentResultDto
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

                var json = JsonConvert.SerializeObject(resultObj, Formatting.Indented);
                return new ToolCallResult { Json = json };
            }
            catch (Exception ex)
            {
                TraceLog.Error<GrepAgentDocumentFunction>("Error grepping agent documents or task attachments", ex);
                return new ToolCallResult { Error = "Failed to grep agent documents or task attachments: " + ex.Message };
            }
        }

        /// <summary>
        /// Follows one of three paths: an attachmentId yields that single attachment; no task
        /// yields an empty list and no error; otherwise the task's attachments are listed, filtered
        /// by filename, and each is fetched again through GetAttachmentForDownloadAsync. Only
        /// attachments that this call returns (not null) are searched, and ExecuteAsync reads
        /// FileContent from those objects.
        /// </summary>
        private async Task<TaskAttachmentSearchResult> GetAttachmentsToSearchAsync(Guid? taskId, Guid? attachmentId, string fileName, string username, IEnumerable<string> roleNames)
        {
            if (attachmentId != null)
            {
                // A null result covers both a missing attachment and denied access, which share
                // one message.
                var attachment = await _taskService.GetAttachmentForDownloadAsync(attachmentId.Value, username, roleNames);
                if (attachment == null)
                {
                    return new TaskAttachmentSearchResult
                    {
                        Error = "Task attachment not found or access denied."
                    };
                }

                // taskId may be the associated task rather than an explicit argument, so an
                // attachment from another task is rejected even when no taskId was passed.
                if (taskId != null && attachment.TaskId != taskId.Value)
                {
                    return new TaskAttachmentSearchResult
                    {
                        Error = "attachmentId does not belong to the provided taskId."
                    };
                }

                return new TaskAttachmentSearchResult
                {
                    Attachments = new List<TaskAttachment> { attachment }
                };
            }

            // Reached when no attachmentId was given and there is neither an explicit nor an
            // associated task.
            if (taskId == null)
            {
                return new TaskAttachmentSearchResult
                {
                    Attachments = new List<TaskAttachment>()
                };
            }

            var attachments = await _taskService.GetAttachmentsAsync(taskId.Value, username, roleNames) ?? new List<TaskAttachment>();

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // Exact case-insensitive matches win over partial ones: with "notes.txt" and
                // "old-notes.txt", the request "notes.txt" keeps only the first, while "notes"
                // keeps both through substring matching.
                var requestedFileName = fileName.Trim();
                var exactMatches = attachments
                    .Where(a => !string.IsNullOrWhiteSpace(a.FileName) && a.FileName.Equals(requestedFileName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                attachments = exactMatches.Count > 0
                    ? exactMatches
                    : attachments.Where(a => !string.IsNullOrWhiteSpace(a.FileName) && a.FileName.IndexOf(requestedFileName, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            var downloadableAttachments = new List<TaskAttachment>();
            foreach (var attachment in attachments)
            {
                // One download call per listed attachment; any attachment it returns null for is
                // silently left out.
                var downloadableAttachment = await _taskService.GetAttachmentForDownloadAsync(attachment.AttachmentId, username, roleNames);
                if (downloadableAttachment != null)
                {
                    downloadableAttachments.Add(downloadableAttachment);
                }
            }

            return new TaskAttachmentSearchResult
            {
                Attachments = downloadableAttachments
            };
        }

        /// <summary>
        /// Both bounds are inclusive, and min is expected not to exceed max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// An unparseable taskIdArg behaves like an absent one here; ExecuteAsync decides whether
        /// that counts as an error.
        /// </summary>
        private static Guid? ResolveTaskId(string taskIdArg, Guid? associatedTaskId)
        {
            if (!string.IsNullOrWhiteSpace(taskIdArg) && Guid.TryParse(taskIdArg, out var parsedTaskId))
            {
                return parsedTaskId;
            }

            return associatedTaskId;
        }

        /// <summary>
        /// Blank input means "all"; otherwise the input is trimmed and lowercased, so " Attachments
        /// " maps to "task-attachments", "agent-docs" to "documents", and "files" to null.
        /// </summary>
        private static string NormalizeSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return SourceAll;
            }

            switch (source.Trim().ToLowerInvariant())
            {
                case SourceAll:
                    return SourceAll;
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
        /// With useRegex and a null regex the result is always false; literal search uses ordinal
        /// substring comparison, with OrdinalIgnoreCase rather than culture rules when
        /// case-insensitive.
        /// </summary>
        private static bool LineMatches(string line, string pattern, bool useRegex, bool caseInsensitive, Regex regex)
        {
            if (useRegex)
            {
                return regex != null && regex.IsMatch(line ?? string.Empty);
            }

            if (line == null) return false;

            if (!caseInsensitive)
            {
                return line.IndexOf(pattern ?? string.Empty, StringComparison.Ordinal) >= 0;
            }

            return line.IndexOf(pattern ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For example, a 5000-character line becomes its first 4000 characters plus "…", 4001 in
        /// all.
        /// </summary>
        private static string TruncateLine(string line)
        {
            var l = line ?? string.Empty;
            if (l.Length <= MaxCharsPerLine) return l;
            return l.Substring(0, MaxCharsPerLine) + "…";
        }

        /// <summary>
        /// Matches an "image/" content type first and then a fixed extension list on the lowercased
        /// file name, so "SCAN.PNG" counts as an image even when the content type is blank.
        /// </summary>
        private static bool IsImageFile(string contentType, string fileName)
        {
            if (!string.IsNullOrWhiteSpace(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            var extension = fileName.ToLowerInvariant();
            return extension.EndsWith(".png") ||
                   extension.EndsWith(".jpg") ||
                   extension.EndsWith(".jpeg") ||
                   extension.EndsWith(".gif") ||
                   extension.EndsWith(".webp") ||
                   extension.EndsWith(".bmp") ||
                   extension.EndsWith(".tif") ||
                   extension.EndsWith(".tiff");
        }

        /// <summary>
        /// Sums the lengths of the identifying strings of the existing entries, plus every match,
        /// before-line and after-line string. JSON syntax, property names and numbers are not
        /// counted. For example, an entry with "agent-document" (14), a 36-character GUID, "a.txt"
        /// (5), "text/plain" (10) and one match "3|foo" (5) gives 70.
        /// </summary>
        private static int EstimateSize(List<GrepDocumentResultDto> existing, List<GrepMatchDto> currentDocMatches)
        {
            int size = 0;
            foreach (var d in existing)
            {
                size += (d.SourceType?.Length ?? 0) + (d.FileName?.Length ?? 0) + (d.DocumentId?.Length ?? 0) +
                    (d.AttachmentId?.Length ?? 0) + (d.TaskId?.Length ?? 0) + (d.ContentType?.Length ?? 0);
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
        /// Reads the text one line at a time, keeping a queue for before-context and a pending list
        /// for after-context. It stops at the first line where either the remaining match budget is
        /// used or baseSize plus this text's results exceeds MaxCharsReturned.
        /// </summary>
        private static SearchTextResult SearchText(
            string text,
            string pattern,
            bool useRegex,
            bool caseInsensitive,
            Regex regex,
            int contextBefore,
            int contextAfter,
            int maxMatchesRemaining,
            int baseSize)
        {
            var results = new List<GrepMatchDto>();
            int matchCount = 0;
            bool truncated = false;

            // A negative budget is treated as 0, which makes the loop stop after its first line.
            int maxMatches = maxMatchesRemaining > 0 ? maxMatchesRemaining : 0;

            // Holds at most contextBefore earlier lines; it is filled after the match test, so it
            // never includes the current line.
            var beforeBuffer = new Queue<(int LineNumber, string Line)>(contextBefore + 1);
            // Matches that still need after-context lines, each with the number of lines it still
            // needs.
            var pendingAfter = new List<(GrepMatchDto Match, int Remaining)>();

            using var reader = new StringReader(text);
            string line;
            int currentLineNumber = 0;

            while ((line = reader.ReadLine()) != null)
            {
                currentLineNumber++;
                var lineText = TruncateLine(line);

                if (pendingAfter.Count > 0 && contextAfter > 0)
                {
                    // Walks backwards so that RemoveAt does not shift entries that have not yet
                    // been visited.
                    for (int i = pendingAfter.Count - 1; i >= 0; i--)
                    {
                        var pending = pendingAfter[i];
                        var match = pending.Match;
                        var remaining = pending.Remaining;

                        if (remaining > 0)
                        {
                            // Context lines use the same "number|text" form as Line, with 1-based
                            // numbers.
                            match.After.Add($"{currentLineNumber}|{lineText}");
                            remaining--;
                            pendingAfter[i] = (match, remaining);
                        }
                        if (remaining <= 0)
                        {
                            pendingAfter.RemoveAt(i);
                        }
                    }
                }

                // Matching runs on the truncated line, so returned text and matched text are
                // always the same string.
                if (LineMatches(lineText, pattern, useRegex, caseInsensitive, regex))
                {
                    matchCount++;
                    if (results.Count < maxMatches && !truncated)
                    {
                        var m = new GrepMatchDto
                        {
                            LineNumber = currentLineNumber,
                            Line = $"{currentLineNumber}|{lineText}",
                            Before = beforeBuffer.Select(b => $"{b.LineNumber}|{b.Line}").ToList(),
                            After = new List<string>()
                        };

                        if (contextAfter > 0)
                        {
                            pendingAfter.Add((m, contextAfter));
                        }

                        results.Add(m);

                        // Checked after the match is added, so the match that crosses the size
                        // limit is kept and the loop then stops.
                        if (baseSize + EstimateSize(new List<GrepDocumentResultDto>(), results) > MaxCharsReturned)
                        {
                            truncated = true;
                        }
                    }
                }

                // When contextBefore is 0 the queue stays empty, and each match gets an empty
                // Before list.
                if (contextBefore > 0)
                {
                    beforeBuffer.Enqueue((currentLineNumber, lineText));
                    while (beforeBuffer.Count > contextBefore)
                    {
                        beforeBuffer.Dequeue();
                    }
                }

                // Either stop ends this text; the caller sees Truncated only for the size limit,
                // not for the count limit.
                if (truncated) break;
                if (results.Count >= maxMatches) break;
            }

            return new SearchTextResult
            {
                MatchCount = matchCount,
                Results = results,
                Truncated = truncated
            };
        }

        /// <summary>
        /// Bound from the tool arguments by their camelCase names; the nullable flags and numbers
        /// let ExecuteAsync tell a missing value apart from false or 0.
        /// </summary>
        [PreserveNames]
        public class GrepAgentDocumentArgs
        {
            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("pattern")]
            public string Pattern { get; set; }

            [JsonProperty("documentId")]
            public string DocumentId { get; set; }

            [JsonProperty("taskId")]
            public string TaskId { get; set; }

            [JsonProperty("attachmentId")]
            public string AttachmentId { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }

            [JsonProperty("useRegex")]
            public bool? UseRegex { get; set; }

            [JsonProperty("caseInsensitive")]
            public bool? CaseInsensitive { get; set; }

            [JsonProperty("maxMatches")]
            public int? MaxMatches { get; set; }

            [JsonProperty("contextBefore")]
            public int? ContextBefore { get; set; }

            [JsonProperty("contextAfter")]
            public int? ContextAfter { get; set; }
        }

        /// <summary>
        /// LineNumber is 1-based; Line and each Before/After entry carry the "number|text" form,
        /// with text already cut to MaxCharsPerLine.
        /// </summary>
        [PreserveNames]
        public class GrepMatchDto
        {
            public int LineNumber { get; set; }
            public string Line { get; set; }
            public List<string> Before { get; set; }
            public List<string> After { get; set; }
        }

        /// <summary>
        /// DocumentId is set only for agent documents, and AttachmentId and TaskId only for task
        /// attachments; the unused ones stay null.
        /// </summary>
        [PreserveNames]
        public class GrepDocumentResultDto
        {
            public string SourceType { get; set; }
            public string DocumentId { get; set; }
            public string AttachmentId { get; set; }
            public string TaskId { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }
            public long FileSize { get; set; }
            public int Matches { get; set; }
            public List<GrepMatchDto> Results { get; set; }
        }

        /// <summary>
        /// Top-level payload serialized as the tool's JSON result; Documents lists only sources
        /// that had at least one match.
        /// </summary>
        [PreserveNames]
        public class GrepAgentDocumentResultDto
        {
            public string AgentId { get; set; }
            public string Source { get; set; }
            public string Pattern { get; set; }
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
            public List<GrepDocumentResultDto> Documents { get; set; }
        }

        /// <summary>
        /// MatchCount counts matching lines seen before the scan stopped, and Results holds the
        /// ones kept.
        /// </summary>
        private sealed class SearchTextResult
        {
            public int MatchCount { get; set; }
            public List<GrepMatchDto> Results { get; set; }
            public bool Truncated { get; set; }
        }

        /// <summary>
        /// A non-blank Error means failure; Attachments defaults to an empty list, so Count can be
        /// read on every path.
        /// </summary>
        private sealed class TaskAttachmentSearchResult
        {
            public string Error { get; set; }
            public List<TaskAttachment> Attachments { get; set; } = new List<TaskAttachment>();
        }
    }
}
