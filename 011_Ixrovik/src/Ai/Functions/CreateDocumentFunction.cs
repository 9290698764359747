/*
 * Creates a new agent document from a tool call. ExecuteAsync checks the arguments in a fixed
 * order: presence, title, format, content, then agent context. The first failure becomes an
 * in-band error of the form "code: text". It then trims and caps the title, checks the size limits
 * on the UTF-8 bytes, and stores the document through the repository under a quota. After that, it
 * scans the content for image references that will not resolve and for chart or table blocks that
 * cannot be drawn, reporting them as warnings. The static helpers Error, ActingPerson and Result
 * use no instance state.
 */
namespace Ixrovik.Ai.Functions
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Ixrovik.Ai.Clients;
    using Ixrovik.Agents;
    using Ixrovik.Models;
    using Ixrovik.Operations;
    using Ixrovik.Services;

    #endregion

    /// <summary>
    /// <para>
    /// The agent's write path for documents: a finished report or analysis
    /// the person wants to keep, written as Markdown or HTML into the agent's
    /// documents.
    /// </para>
    ///
    /// <para>
    /// This function is a tool like any other (no dialog, no supervision
    /// gate): the document appears as a card in the chat, which is the
    /// person's view of the result.
    /// </para>
    ///
    /// <para>
    /// A single call carries at most 200 KB (update-document appends the
    /// rest, one section per call); a document can grow to 2 MB.
    /// </para>
    /// </summary>
    public class CreateDocumentFunction : BaseAgentFunction
    {
        /// <summary>
        /// Exposed as a constant and returned by FunctionName, so the tool name has one definition
        /// in this class.
        /// </summary>
        public const string Name = "create-document";

        /// <summary>
        /// Used both to store the new document and to look up which image references point to
        /// existing documents.
        /// </summary>
        private readonly IAgentDocumentRepository _documentRepository;

        public CreateDocumentFunction(IAgentDocumentRepository documentRepository, ITraceLog traceLog)
          : base(traceLog)
        {
            this._documentRepository = documentRepository;
        }

        public override string FunctionName
        {
            get { return Name; }
        }

        public override string Description
        {
            get
            {
                return "Writes a Markdown or HTML document (a report, an analysis, a summary to keep) into this agent's documents. " +
                    "The person sees it in the chat as a card with Open and Download. Use it when the person asks for a report, document or summary to keep, not for short answers (answer those in the chat). " +
                    "One call carries at most 200 KB: create the document small, with its first sections, then add the rest with update-document (append), one section per call; a document can grow to 2 MB. " +
                    "HTML must be self-contained (inline CSS, JavaScript and SVG): the viewer runs the page isolated and blocks network access as far as the browser allows, so scripts, styles, fonts or images from elsewhere do not load. " +
                    "To show an image of this agent's documents (an upload, a crop or an extracted PDF image; the Documents list names their IDs), use ixrovik-document:<documentId> as the image source: " +
                    "<img src=\"ixrovik-document:<id>\"> in HTML, ![alt](ixrovik-document:<id>) in Markdown, url(ixrovik-document:<id>) in an HTML document's CSS (style attributes and <style> blocks). " +
                    "PNG, JPEG, GIF and WebP up to 5 MB show; the result lists references that will not. " +
                    "For charts and tables prefer Ixrovik blocks over hand-written chart scripts: Ixrovik draws them (they print and work in Markdown). " +
                    "Markdown: a fenced block ```ixrovik-chart with {\"type\":\"bar\",\"title\":\"Words per page\",\"categories\":[\"Home\",\"About\"],\"series\":[{\"name\":\"Words\",\"values\":[120,80]}]} " +
                    "(type bar, stackedBar, line, area, pie or donut; optional description, xLabel, yLabel, unit, orientation) or ```ixrovik-table with " +
                    "{\"columns\":[{\"key\":\"page\",\"label\":\"Page\"},{\"key\":\"words\",\"label\":\"Words\",\"type\":\"number\"}],\"rows\":[{\"page\":\"Home\",\"words\":120}],\"filter\":true} " +
                    "(types text, number, date; sortable by default). " +
                    "HTML: the same JSON in <script type=\"application/vnd.ixrovik.chart+json\"> or ...table+json where it goes. " +
                    "The result lists blocks that cannot be drawn. Never put passwords, keys, tokens or other secrets into a document.";
            }
        }

        public override string DefaultFolderName
        {
            get { return "Research"; }
        }

        /// <summary>
        /// Deserialization target for the model's arguments; fileName is the only optional one.
        /// </summary>
        [PreserveNames]
        public class CreateDocumentArgs
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("format")]
            public string Format { get; set; }

            [JsonProperty("content")]
            public string Content { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }
        }

        /// <summary>
        /// The tool response sent back to the model.
        /// </summary>
        [PreserveNames]
        internal sealed class DocumentResultDto
        {
            [JsonProperty("documentId")]
            public string DocumentId { get; set; }

            [JsonProperty("agentId")]
            public string AgentId { get; set; }

            [JsonProperty("revision")]
            public int Revision { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("format")]
            public string Format { get; set; }

            [JsonProperty("fileName")]
            public string FileName { get; set; }

            [JsonProperty("size")]
            public long Size { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            /// <summary>
            /// Both lists are set to null when empty, so Result's NullValueHandling.Ignore drops
            /// them from the JSON entirely.
            /// </summary>
            [JsonProperty("unresolvedImages")]
            public List<AgentDocumentImageReferences.Unresolved> UnresolvedImages { get; set; }

            [JsonProperty("invalidBlocks")]
            public List<AgentDocumentBlocks.Invalid> InvalidBlocks { get; set; }
        }

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            // The enum limits format to "markdown" or "html" in the schema. ExecuteAsync still
            // checks the value itself, because the model can send anything.
            var parameters = new GptFunctionParameters
            {
                @type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["title"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "The document's title, as the person sees it on the card and in the viewer."
                    },
                    ["format"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "\"markdown\" or \"html\". HTML may use inline scripts and styles; Markdown never runs scripts.",
                        Enum = new List<string> { "markdown", "html" }
                    },
                    ["content"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "The document's source text (Markdown, or an HTML page). At most 200 KB per call; append the rest with update-document."
                    },
                    ["fileName"] = new GptFunctionParameter
                    {
                        @type = "string",
                        description = "Optional file name for downloads; defaults to the title. The extension follows the format (.md or .html)."
                    }
                },
                required = new List<string> { "title", "format", "content" }
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Partial streamed arguments produce no result and no write.
            if (!isComplete)
            {
                return null;
            }

            // Blank arguments skip parsing, so blank input and unparseable input both get the same
            // missing-argument error.
            var parsed = string.IsNullOrWhiteSpace(args) ? null : this.ParseFunctionArgs<CreateDocumentArgs>(args);
            if (parsed == null)
            {
                return Error("missing-argument", "title, format and content are required.");
            }

            if (string.IsNullOrWhiteSpace(parsed.Title))
            {
                return Error("missing-argument", "title is required.");
            }

            // Parse returns null for anything it does not accept. The rejected raw value goes into
            // the message through Quote.
            string format = AgentDocumentFormats.Parse(parsed.Format);
            if (format == null)
            {
                return Error("invalid-format", $"format must be \"markdown\" or \"html\", not \"{AgentDocumentFormats.Quote(parsed.Format)}\".");
            }

            // Uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so content made only of spaces is
            // accepted, unlike a blank title.
            if (string.IsNullOrEmpty(parsed.Content))
            {
                return Error("missing-argument", "content is required: the document's source text.");
            }

            // The document is owned by the agent's ID, so a missing agent or an empty GUID stops
            // here, before anything is stored.
            if (context?.Agent == null || context.Agent.Id == Guid.Empty)
            {
                return Error("no-agent-context", "the agent context is not available; cannot create a document.");
            }

            // Trimmed, then cut to its first 400 characters; a 450-character title keeps
            // characters 0 to 399.
            string title = parsed.Title.Trim();
            if (title.Length > 400)
            {
                title = title.Substring(0, 400);
            }

            // The limits count UTF-8 bytes, not characters: "é" counts as 2 bytes. The per-call
            // chunk limit is checked first, and ?? keeps whichever message is found first.
            byte[] contentBytes = Encoding.UTF8.GetBytes(parsed.Content);
            string tooLarge = AgentWrittenDocumentLimits.ChunkTooLarge(contentBytes.Length)
                ?? AgentWrittenDocumentLimits.DocumentTooLarge(contentBytes.Length);
            if (tooLarge != null)
            {
                // Nothing was stored: both checks run before the insert.
                return new ToolCallResult { Error = tooLarge };
            }

            try
            {
                // The same content is kept twice: as bytes in FileContent (whose length is
                // FileSize) and as text in ExtractedText.
                var document = new AgentDocument
                {
                    Id = Guid.NewGuid(),
                    AgentId = context.Agent.Id,
                    FileName = AgentDocumentFormats.FileNameFor(title, parsed.FileName, format),
                    FileSize = contentBytes.Length,
                    ContentType = AgentDocumentFormats.ContentTypeOf(format),
                    FileContent = contentBytes,
                    ExtractedText = parsed.Content,
                    UploadedBy = ActingPerson(user, context),
                    UploadedDate = DateTime.UtcNow,
                    Source = "agent",
                    Title = title
                };

                // A quota failure is a plain error result.
                var written = await this._documentRepository.AddWrittenDocumentAsync(document, 20971520L);
                // The quota passed to AddWrittenDocumentAsync is 20971520 (20 × 1024 × 1024). A
                // null return is reported with the shared QuotaExceeded text instead of being
                // thrown.
                if (written == null)
                {
                    return new ToolCallResult { Error = AgentWrittenDocumentLimits.QuotaExceeded };
                }

                // Warn rather than fail: the result names unresolvable image
                // references and invalid blocks.
                var unresolvedImages = await AgentDocumentImageReferences.UnresolvedAsync(this._documentRepository, context.Agent.Id, parsed.Content);
                // Checked only after the write succeeded, so problems found here become warnings
                // on a stored document rather than a refusal.
                var invalidBlocks = AgentDocumentBlocks.Validate(parsed.Content, format);
                // The message tells the model not to repeat the document, since the card already
                // shows it.
                return Result(document, format,
                    "The person sees the document in the chat as a card with Open and Download; do not repeat its content in your answer.",
                    unresolvedImages, invalidBlocks);
            }
            catch (NotSupportedException ex)
            {
                // The exception's message is returned as it is, under the store-unavailable code.
                return Error("store-unavailable", ex.Message);
            }
            catch (Exception ex)
            {
                // Every other exception is logged, then reported with its message passed through
                // Quote.
                this.TraceLog.Error<CreateDocumentFunction>("Error creating an agent document", ex);
                return Error("failed", $"the document could not be created: {AgentDocumentFormats.Quote(ex.Message)}");
            }
        }

        /// <summary>An in-band tool error.</summary>
        internal static ToolCallResult Error(string code, string text)
        {
            // For example, Error("missing-argument", "title is required.") gives the error
            // "missing-argument: title is required."
            return new ToolCallResult { Error = $"{code}: {text}" };
        }

        /// <summary>The acting person's name: the interactive user or the session's user.</summary>
        internal static string ActingPerson(User user, AgentFunctionCallContext context)
        {
            // Tries, in order: the interactive user's name, the session user's name, the agent's
            // UserId, and finally the literal "agent".
            return user?.Name ?? context?.Session?.User?.Name ?? context?.Agent?.UserId ?? "agent";
        }

        /// <summary>The tool response for a written document.</summary>
        internal static ToolCallResult Result(AgentDocument document, string format, string message,
            IReadOnlyList<AgentDocumentImageReferences.Unresolved> unresolvedImages, IReadOnlyList<AgentDocumentBlocks.Invalid> invalidBlocks)
        {
            // A null list and an empty list are treated alike; both count as having nothing to
            // report.
            bool unresolved = unresolvedImages != null && unresolvedImages.Count > 0;
            bool invalid = invalidBlocks != null && invalidBlocks.Count > 0;
            if (invalid)
            {
                // The invalid-block note is appended to the message first, and the image note
                // after it. For example, with both present the message reads: base text, then the
                // "could not be drawn" sentence, then the "Image not available" sentence.
                message += " Some charts or tables will show as \"could not be drawn\" (invalidBlocks); fix them with update-document.";
            }

            var resultDto = new DocumentResultDto
            {
                DocumentId = document.Id.ToString("D"),
                AgentId = document.AgentId.ToString("D"),
                Revision = document.Revision,
                Title = document.Title,
                Format = format,
                FileName = document.FileName,
                Size = document.FileSize,
                Message = unresolved
                    ? message + " Some image references will show as \"Image not available\" (unresolvedImages)"
                        + (AgentDocumentImageReferences.AnyCss(unresolvedImages) ? "; a CSS url() reference among them shows no image" : string.Empty)
                        + "; fix them with update-document."
                    : message,
                UnresolvedImages = unresolved ? unresolvedImages.ToList() : null,
                InvalidBlocks = invalid ? invalidBlocks.ToList() : null
            };

            // Indented JSON with nulls ignored, so the two warning lists appear only when they
            // have entries.
            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(
                    resultDto,
                    Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })
            };
        }
    }
}
