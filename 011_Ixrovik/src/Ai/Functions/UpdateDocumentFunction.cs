/*
 * Changes a Markdown or HTML document that this agent wrote. ExecuteAsync validates the arguments
 * and the size of the instruction before touching the store. It then hands the repository a
 * callback that decides, against the document as read inside the change, whether to refuse and
 * what the new content is. Refusal checks ownership, source, format and the expected revision.
 * Apply then replaces, appends or runs find/replace edits. Size and agent-total limits are checked
 * last, and any refusal makes the callback return null. After a successful update, the result
 * reports unresolved image references and invalid blocks in the new text.
 */
using System.Text;
using Newtonsoft.Json;
using Ixrovik.Agents;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// This agent's changes to a document this agent wrote with create-document (tool "update-document"). Give exactly one change instruction: content (replaces the whole document), append (adds at the end), or edits (exact find/replace pairs applied in order; each must match exactly once; all or nothing). With only a title, the document is renamed. A change larger than 200 KB is built section by section with append. Refused when the document is another agent's, was uploaded instead as a file, or changed since expectedRevision (the optimistic-concurrency revision shown in the last result).
/// </summary>
public class UpdateDocumentFunction : BaseAgentFunction
{
    /// <summary>
    /// The tool name this function implements.
    /// </summary>
    public const string Name = "update-document";

    private readonly IAgentDocumentRepository _documentRepository;

    public UpdateDocumentFunction(IAgentDocumentRepository documentRepository, ITraceLog traceLog) : base(traceLog)
    {
        _documentRepository = documentRepository;
    }

    public override string FunctionName => Name;

    public override string Description =>
        "Changes a document (a report, a summary) this agent wrote with create-document (its documentId is in the " +
        "create-document result and the agent's Documents list). Give exactly one of: content (replaces " +
        "the whole document), append (adds text at the end; in HTML before the closing </body>), or " +
        "edits (exact find/replace pairs applied in order; each find must occur exactly once when it is " +
        "applied, and if any edit fails nothing is changed); or only a new title to rename it. One call " +
        "carries at most 200 KB: build a long document section by section " +
        "with append. Pass expectedRevision (from the last result) to refuse the " +
        "change if the document changed since. Images of this agent's documents are shown with " +
        "ixrovik-document:<documentId> as the image source (also in CSS url()), charts and tables as " +
        "ixrovik-chart / ixrovik-table blocks (see create-document); the result lists references and blocks " +
        "that will not show. Files a person uploaded cannot be changed. Never put secrets into a document.";

    public override string DefaultFolderName => "Research";

    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        return Task.FromResult(new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                ["documentId"] = new()
                {
                    type = "string",
                    description = "The agent document ID of a document this agent wrote (not a content item or media id)."
                },
                ["content"] = new()
                {
                    type = "string",
                    description = "The document's new full source text (replaces everything)."
                },
                ["append"] = new()
                {
                    type = "string",
                    description = "Text to add at the end (HTML: before </body> when the page ends with it)."
                },
                ["edits"] = new()
                {
                    type = "array",
                    description = "Exact find/replace pairs, applied in order. Each find must occur exactly once when applied; all or nothing.",
                    items = new ArrayItems
                    {
                        type = "object",
                        properties = new Dictionary<string, GptFunctionParameter>
                        {
                            ["find"] = new() { type = "string", description = "Exact text that occurs once in the document." },
                            ["replace"] = new() { type = "string", description = "The text that replaces it (may be empty)." }
                        },
                        required = new List<string> { "find", "replace" }
                    }
                },
                ["title"] = new()
                {
                    type = "string",
                    description = "A new title (alone: only renames the document)."
                },
                ["expectedRevision"] = new()
                {
                    type = "integer",
                    description = "Optional: the revision the last result named; a document at another revision is not changed."
                }
            },
            required = new List<string> { "documentId" }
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

        UpdateDocumentArgs parsed;
        try
        {
            // Empty arguments and unparsable JSON both become null and are reported as a missing
            // documentId.
            parsed = string.IsNullOrWhiteSpace(args) ? null : ParseFunctionArgs<UpdateDocumentArgs>(args);
        }
        catch (Exception)
        {
            parsed = null;
        }

        if (parsed == null || string.IsNullOrWhiteSpace(parsed.DocumentId))
        {
            return CreateDocumentFunction.Error("missing-argument", "documentId is required.");
        }

        if (!Guid.TryParse(parsed.DocumentId, out var documentId))
        {
            return CreateDocumentFunction.Error(
                "invalid-argument",
                $"documentId '{AgentDocumentFormats.Quote(parsed.DocumentId)}' is not an agent document ID.");
        }

        if (context?.Agent == null || context.Agent.Id == Guid.Empty)
        {
            return CreateDocumentFunction.Error("no-agent-context", "the agent context is not available; cannot update a document.");
        }

        // The title is trimmed before it is cut, so "  Q3 report  " becomes "Q3 report", and a
        // 500-character title keeps its first 400 characters.
        var title = string.IsNullOrWhiteSpace(parsed.Title) ? null : parsed.Title.Trim();
        if (title != null && title.Length > 400)
        {
            title = title.Substring(0, 400);
        }

        // Counts the change instructions given; an empty string still counts as given. Content
        // plus append gives 2 and is refused, while a title alone gives 0 and means a rename.
        var given = (parsed.Content != null ? 1 : 0) + (parsed.Append != null ? 1 : 0) + (parsed.Edits != null ? 1 : 0);
        if (given > 1 || (given == 0 && title == null))
        {
            return CreateDocumentFunction.Error(
                "invalid-change",
                "give exactly one of content, append or edits, or only a title to rename the document.");
        }

        // An empty edits array counts as given but would change nothing, so it is refused instead
        // of acting as a rename.
        if (parsed.Edits != null && parsed.Edits.Count == 0)
        {
            return CreateDocumentFunction.Error("invalid-change", "edits is empty: give at least one {find, replace} pair.");
        }

        // An instruction above a call at its limit overruns it once the other shapes and the document around it
        // are counted, and the agent adds chunks until the total holds: refuse it before touching the document
        var chunkError = AgentWrittenDocumentLimits.ChunkTooLarge(
            Encoding.UTF8.GetByteCount(parsed.Content ?? string.Empty) +
            Encoding.UTF8.GetByteCount(parsed.Append ?? string.Empty) +
            (parsed.Edits ?? new List<DocumentEdit>()).Sum(edit => (long)Encoding.UTF8.GetByteCount((edit?.Find ?? string.Empty) + (edit?.Replace ?? string.Empty))));
        // The size is the UTF-8 bytes of the one instruction given. Two edits {"ab"→"xyz"} and
        // {"c"→""} count 2+3+1+0 = 6 bytes, and "é" counts as 2. Each pair is summed as a long.
        if (chunkError != null)
        {
            return new ToolCallResult { Error = chunkError };
        }

        try
        {
            // The refusal and the new content are decided inside the change, against the document as it is read
            // there: a person who saved between this agent's read and its change must not be overwritten
            string refusal = null;
            // The callback writes refusal and format, and the code after the await reads them to
            // build the error or the result.
            string format = null;
            var agentId = context.Agent.Id;

            // The callback gets the current document and otherBytes, which goes with the new
            // length to AgentTotalExceeded. Returning null makes no change, so a refusal found
            // partway through leaves the document as it was.
            var updated = await _documentRepository.UpdateDocumentContentAsync(documentId, (current, otherBytes) =>
            {
                // Refusal also sets format, which Apply and the final result both need.
                refusal = Refusal(current, agentId, parsed.ExpectedRevision, out format);
                if (refusal != null)
                {
                    return null;
                }

                // Stored extracted text is used first. Otherwise the file bytes are decoded as
                // UTF-8, and a document with neither is treated as empty.
                var source = current.ExtractedText ?? (current.FileContent == null ? string.Empty : Encoding.UTF8.GetString(current.FileContent));
                // A rename keeps the source text as it is, yet it still goes through the size
                // checks below.
                var content = given == 0 ? source : Apply(source, parsed, format, out refusal);
                if (content == null)
                {
                    return null;
                }

                var bytes = Encoding.UTF8.GetBytes(content);
                // The per-document size is checked before the agent's total, and the first limit
                // exceeded gives the refusal.
                refusal = AgentWrittenDocumentLimits.DocumentTooLarge(bytes.Length) ?? AgentWrittenDocumentLimits.AgentTotalExceeded(otherBytes, bytes.Length);
                if (refusal != null)
                {
                    return null;
                }

                // Without a new title the current title is kept, so a content-only change never
                // clears it.
                return new AgentDocumentContentChange { FileContent = bytes, ExtractedText = content, Title = title ?? current.Title };
            });

            if (updated == null)
            {
                // If the callback never ran, refusal is still null, so a null result with no
                // reason is reported as a document that does not exist.
                return new ToolCallResult { Error = refusal ?? "document-not-found: no document has this ID." };
            }

            // Image references are checked against the text that was saved, not against the
            // instruction.
            var unresolved = await AgentDocumentImageReferences.UnresolvedAsync(_documentRepository, agentId, updated.ExtractedText);
            return CreateDocumentFunction.Result(
                updated,
                format,
                given == 0 ? "The document is renamed." : "The document is updated; the person's open viewer shows the change.",
                unresolved,
                AgentDocumentBlocks.Validate(updated.ExtractedText, format));
        }
        catch (NotSupportedException ex)
        {
            // This is caught before the general handler and reported as an unavailable store
            // rather than a failure.
            return CreateDocumentFunction.Error("store-unavailable", ex.Message);
        }
        catch (Exception ex)
        {
            TraceLog.Error<UpdateDocumentFunction>("Error updating an agent document", ex);
            return CreateDocumentFunction.Error("failed", $"the document could not be updated: {AgentDocumentFormats.Quote(ex.Message)}");
        }
    }

    /// <summary>
    /// Why the change is refused against the document that is read (another agent's, an upload rather than one of
    /// this agent's documents, a format with no agent editor, a revision the caller did not expect), else null.
    /// </summary>
    private static string Refusal(AgentDocument document, Guid agentId, int? expectedRevision, out string format)
    {
        // Format is worked out first so the out parameter is set on every return path, including
        // the refusals.
        format = AgentDocumentFormats.FormatOf(document.ContentType, document.FileName);
        if (!AgentDocumentAccessPolicy.BelongsToAgent(agentId, document.AgentId))
        {
            return "other-agents-document: the document belongs to another agent.";
        }

        // A document not marked as agent-written, or one whose content type and file name give no
        // Markdown or HTML format, is never changed.
        if (!AgentDocumentSources.IsAgent(document.Source) || format == null)
        {
            return $"not-a-written-document: '{AgentDocumentFormats.Quote(document.FileName)}' is not a Markdown or HTML document this agent wrote with create-document (a person's upload is never changed). Create a new document instead.";
        }

        // The revision is compared only when the caller passes one: expecting 3 while the document
        // is at 4 refuses the change.
        if (expectedRevision.HasValue && expectedRevision.Value != document.Revision)
        {
            return $"stale-revision: the document is at revision {document.Revision}, not {expectedRevision.Value}; read it again and repeat the change.";
        }

        return null;
    }

    /// <summary>
    /// The document as the given change leaves it, or null with the reason in <paramref name="refusal"/>.
    /// </summary>
    internal static string Apply(string source, UpdateDocumentArgs change, string format, out string refusal)
    {
        // Content takes precedence over append, and append over edits. ExecuteAsync already lets
        // only one through.
        refusal = null;
        if (change.Content != null)
        {
            // An empty string is a real instruction and leaves an empty document.
            return change.Content;
        }

        if (change.Append != null)
        {
            return AgentDocumentFormats.Append(source, change.Append, format);
        }

        // Edits run one after another on a working copy, so each find is matched against the text
        // as the earlier edits left it.
        var content = source ?? string.Empty;
        for (var index = 0; index < change.Edits.Count; index++)
        {
            var edit = change.Edits[index];
            var number = $"edit {index + 1} of {change.Edits.Count}";
            // An empty find is refused because it cannot name one exact place in the text.
            if (edit == null || string.IsNullOrEmpty(edit.Find))
            {
                refusal = $"edit-mismatch: {number} has no find text; nothing was changed.";
                return null;
            }

            var matches = AgentDocumentFormats.Occurrences(content, edit.Find);
            // Zero matches, or more than one, stops everything. "a b a" with find "a" gives 2 and
            // refuses, while find "b" with replace "c" gives "a c a".
            if (matches != 1)
            {
                refusal = $"edit-mismatch: {number} (find \"{AgentDocumentFormats.Quote(edit.Find)}\") matches {matches} times; it must match exactly once. Nothing was changed.";
                return null;
            }

            // Exactly one match was counted above, so the first ordinal IndexOf is that match. A
            // null replace deletes the found text.
            var position = content.IndexOf(edit.Find, StringComparison.Ordinal);
            content = content.Substring(0, position) + (edit.Replace ?? string.Empty) + content.Substring(position + edit.Find.Length);
        }

        return content;
    }

    /// <summary>Arguments as the model writes them: exactly one change instruction and the document to apply it to.</summary>
    [PreserveNames]
    public class UpdateDocumentArgs
    {
        [JsonProperty("documentId")]
        public string DocumentId { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("append")]
        public string Append { get; set; }

        /// <summary>
        /// A null Edits means no edits were given, while an empty list counts as given and is
        /// refused.
        /// </summary>
        [JsonProperty("edits")]
        public List<DocumentEdit> Edits { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Leaving this null skips the revision check.
        /// </summary>
        [JsonProperty("expectedRevision")]
        public int? ExpectedRevision { get; set; }
    }

    /// <summary>One find/replace pair of an edit.</summary>
    [PreserveNames]
    public class DocumentEdit
    {
        [JsonProperty("find")]
        public string Find { get; set; }

        [JsonProperty("replace")]
        public string Replace { get; set; }
    }
}
