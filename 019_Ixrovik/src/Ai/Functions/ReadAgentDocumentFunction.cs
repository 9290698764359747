/*
 * Exposes an agent tool that returns a window of lines from the text extracted from a document
 * uploaded to the current agent. ExecuteAsync parses documentId, offset and limit, clamps the
 * window, loads the document and checks that it belongs to the calling agent. It then scans the
 * whole text line by line, numbering, trimming and collecting the requested lines under a
 * character budget. The result reports totals and whether more text remains, so the model can page
 * through a large document with repeated calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.HelperClasses;
using Ixrovik.HelperClasses.Ai;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Services;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Reads a section (offset + line limit) of an uploaded agent document's extracted text.
    /// </summary>
    public class ReadAgentDocumentFunction : BaseAgentFunction
    {
        private readonly IAgentDocumentRepository _documentRepository;
        /// <summary>
        /// Line limit used when limit is missing, zero or negative.
        /// </summary>
        private const int DefaultLimitLines = 500;
        /// <summary>
        /// Upper bound on limit; any larger request is cut to this value.
        /// </summary>
        private const int MaxLimitLines = 2000;
        /// <summary>
        /// Character budget for the numbered rows in Content, counting line breaks. A row that
        /// would exceed it is dropped and Truncated is set.
        /// </summary>
        private const int MaxCharsReturned = 100000;
        /// <summary>
        /// A longer line is cut to this many characters plus an ellipsis, so a row holds at most
        /// 4001 characters of text after its number prefix.
        /// </summary>
        private const int MaxCharsPerLine = 4000;

        public ReadAgentDocumentFunction(
            IAgentDocumentRepository documentRepository,
            ITraceLog traceLog)
            : base(traceLog)
        {
            _documentRepository = documentRepository ?? throw new ArgumentNullException(nameof(documentRepository));
        }

        public override string FunctionName => "read-agent-document";

        public override string Description =>
            "Reads a section of an uploaded agent document (by line offset and limit). Use this instead of loading entire documents into context.";

        public override string DefaultFolderName => "Research";

        public override async System.Threading.Tasks.Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return new GptFunctionParameters
            {
                type = "object",
                properties = new System.Collections.Generic.Dictionary<string, GptFunctionParameter>
                {
                    { "documentId", new GptFunctionParameter { type = "string", description = "Required. The GUID of the uploaded agent document." } },
                    { "offset", new GptFunctionParameter { type = "integer", description = "Optional. Zero-based line offset to start reading from. Default 0." } },
                    { "limit", new GptFunctionParameter { type = "integer", description = $"Optional. Number of lines to read (default {DefaultLimitLines}, max {MaxLimitLines})." } }
                },
                required = new System.Collections.Generic.List<string> { "documentId" }
            };
        }

        public override async System.Threading.Tasks.Task<ToolCallResult> ExecuteAsync(
            string args,
            string callId,
            bool isComplete,
            AgentFunctionCallContext context,
            User user = null)
        {
            if (!isComplete) return null;
            // An agent must be present in the context because the document's ownership is checked
            // against its id below.
            if (context?.Agent == null) return new ToolCallResult { Error = "Agent context not available." };
            if (string.IsNullOrWhiteSpace(args)) return new ToolCallResult { Error = "Missing arguments." };

            try
            {
                var readArgs = ParseFunctionArgs<ReadAgentDocumentArgs>(args);
                // A missing or unparsable documentId is rejected before the repository is touched.
                if (readArgs == null || string.IsNullOrWhiteSpace(readArgs.DocumentId))
                    return new ToolCallResult { Error = "Missing required parameter: documentId." };

                if (!Guid.TryParse(readArgs.DocumentId, out var documentId))
                    return new ToolCallResult { Error = "Invalid documentId GUID." };

                // A negative offset becomes 0, and limit is forced into the range 1 to 2000. For
                // example, limit 0 becomes 500 and limit 5000 becomes 2000.
                var offset = readArgs.Offset.GetValueOrDefault(0);
                if (offset < 0) offset = 0;

                var limit = readArgs.Limit.GetValueOrDefault(DefaultLimitLines);
                if (limit <= 0) limit = DefaultLimitLines;
                if (limit > MaxLimitLines) limit = MaxLimitLines;

                var doc = await _documentRepository.GetDocumentByIdAsync(documentId);
                if (doc == null)
                    return new ToolCallResult { Error = "Document not found." };

                // A document belonging to another agent is refused, even when its id is valid.
                if (doc.AgentId != context.Agent.Id)
                    return new ToolCallResult { Error = "Access denied: document does not belong to the current agent." };

                var extractedText = doc.ExtractedText ?? string.Empty;
                // Text that is only whitespace counts as having no text.
                if (string.IsNullOrWhiteSpace(extractedText))
                    return new ToolCallResult { Error = "No extracted text available for this document (it may be an image or unsupported file type)." };

                var totalCharacters = extractedText.Length;

                var sb = new StringBuilder();
                var totalLines = 0;
                var linesReturned = 0;
                var truncated = false;

                var startLine = offset + 1;
                var endLine = offset + limit;

                using (var reader = new StringReader(extractedText))
                {
                    string line;
                    // The loop reads to the end of the text even after the window or the budget is
                    // passed, because totalLines must count every line in the document.
                    while ((line = reader.ReadLine()) != null)
                    {
                        totalLines++;

                        if (totalLines < startLine)
                            continue;
                        if (totalLines > endLine)
                            continue;

                        if (truncated)
                            continue;

                        var safeLine = line ?? string.Empty;
                        if (safeLine.Length > MaxCharsPerLine)
                            safeLine = safeLine.Substring(0, MaxCharsPerLine) + "…";

                        var row = $"{totalLines}|{safeLine}";
                        // Once a row would push Content over MaxCharsReturned, truncated stays
                        // true and every later row in the window is skipped, so Content never ends
                        // with a partial row.
                        if (sb.Length + row.Length + Environment.NewLine.Length > MaxCharsReturned)
                        {
                            truncated = true;
                            continue;
                        }

                        sb.AppendLine(row);
                        linesReturned++;
                    }
                }

                var requestedEndExclusive = offset + limit;
                // HasMore is true when lines exist past the requested window or when rows were
                // dropped by the budget. For example, offset 0 and limit 500 on an 800-line text
                // gives 500 < 800, which is true.
                var hasMore = requestedEndExclusive < totalLines || truncated;

                var result = new AgentDocumentSectionResultDto
                {
                    DocumentId = doc.Id.ToString(),
                    FileName = doc.FileName,
                    ContentType = doc.ContentType,
                    FileSize = doc.FileSize,
                    TotalLines = totalLines,
                    TotalCharacters = totalCharacters,
                    Offset = offset,
                    Limit = limit,
                    LinesReturned = linesReturned,
                    HasMore = hasMore,
                    Truncated = truncated,
                    Content = sb.ToString()
                };

                // The result is returned as indented JSON with no message text.
                return new ToolCallResult
                {
                    Json = Newtonsoft.Json.JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                // Any exception, whether from parsing or from the repository, is logged and
                // returned as an error result.
                TraceLog.Error<ReadAgentDocumentFunction>("Error reading agent document section", ex);
                return new ToolCallResult { Error = $"Failed to read agent document: {ex.Message}" };
            }
        }

        [PreserveNames]
        public class ReadAgentDocumentArgs
        {
            [JsonProperty("documentId")]
            public string DocumentId { get; set; }

            [JsonProperty("offset")]
            public int? Offset { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        [PreserveNames]
        public class AgentDocumentSectionResultDto
        {
            public string DocumentId { get; set; }
            public string FileName { get; set; }
            public string ContentType { get; set; }
            public long FileSize { get; set; }
            public int TotalLines { get; set; }
            public int TotalCharacters { get; set; }
            public int Offset { get; set; }
            public int Limit { get; set; }
            public int LinesReturned { get; set; }
            public bool HasMore { get; set; }
            public bool Truncated { get; set; }
            public string Content { get; set; }
        }
    }
}
