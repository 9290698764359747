/*
 * Agent function that fetches a URL through SafeHttpFetcher and answers its content as JSON. The
 * fetched bytes go down one of three paths. PDFs become extracted text. Other non-HTML content is
 * decoded into a single whitespace-collapsed line. HTML is returned raw, or parsed with
 * HtmlAgilityPack, stripped of scripts and styles, narrowed by a selector and rendered as readable
 * text or outer HTML. Only the HTML path goes through Answer, which reports truncation and an
 * outline. The PDF and plain-text paths cut at maxChars without saying so. Fetch refusals and
 * other exceptions become error results, not thrown exceptions.
 */
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;
using Newtonsoft.Json;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Utils;
using Ixrovik.Models;

namespace Ixrovik.Ai.Functions
{
    public class ScrapeWebpageFunction : BaseAgentFunction
    {
        /// <summary>
        /// Passed to every fetch; a null trust given to the constructor becomes WebFetchTrust.None.
        /// </summary>
        private readonly WebFetchTrust _trust;

        public ScrapeWebpageFunction(
            ITraceLog traceLog,
            WebFetchTrust trust)
            : base(traceLog)
        {
            _trust = trust ?? WebFetchTrust.None;
        }

        public override string FunctionName { get { return "scrape-webpage"; } }
        public override string Description
        {
            get
            {
                return "Fetches a web page and answers its readable text: headings marked with #, one paragraph or list item per line, scripts, styles and markup left out (output html answers the HTML instead). Optionally narrowed by a selector (#id, .class or a tag name). outline lists the page's headings, one section each, in order; the answer says when the text was cut at maxChars (truncated, totalChars).";
            }
        }
        public override string DefaultFolderName { get { return "Research"; } }

        /// <summary>
        /// Deserialized from the model's JSON arguments; omitted fields keep these defaults, and
        /// any MaxChars of 0 or below means no cap.
        /// </summary>
        public class Args
        {
            public string Url { get; set; }
            public string Selector { get; set; }
            public string Output { get; set; } = "text";
            public int MaxChars { get; set; } = DefaultMaxChars;
        }

        // The answer cap when maxChars is omitted (0 for no cap).
        internal const int DefaultMaxChars = 20000;

        /// <summary>
        /// With maxChars 100 and content of 250 characters, Content holds the first 100, Truncated
        /// is true and TotalChars is 250; when nothing is cut, both stay null. The outline is
        /// computed from the full, uncut content, and only for text output.
        /// </summary>
        private static ToolCallResult Answer(Args parsed, string output, string content)
        {
            content = content ?? string.Empty;
            var total = content.Length;
            var truncated = parsed.MaxChars > 0 && total > parsed.MaxChars;
            var result = new ScrapeWebpageResult
            {
                Url = parsed.Url,
                Selector = parsed.Selector,
                Output = output,
                Content = truncated ? content.Substring(0, parsed.MaxChars) : content,
                Truncated = truncated ? true : new bool?(),
                TotalChars = truncated ? total : new int?(),
                Outline = output == "text" ? WebPageText.Outline(content) : null
            };

            return new ToolCallResult { Json = JsonConvert.SerializeObject(result) };
        }

        /// <summary>
        /// Only url is required; the defaults advertised for output and maxChars match those in
        /// Args.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters { type = "object" };
            parameters.properties.Add("url", new GptFunctionParameter
            {
                type = "string",
                description = "Absolute URL to fetch (http/https)."
            });
            parameters.properties.Add("selector", new GptFunctionParameter
            {
                type = "string",
                description = "Optional. A selector (#id, .class or a tag name) to narrow the content. If omitted, the whole page body."
            });
            parameters.properties.Add("output", new GptFunctionParameter
            {
                type = "string",
                Enum = new List<string> { "text", "html" },
                description = "Optional. text (the readable text, the default) or html.",
                default_value = "text"
            });
            parameters.properties.Add("maxChars", new GptFunctionParameter
            {
                type = "integer",
                description = "Optional. Cut the answer at this many characters (0 = no limit). Defaults to " + DefaultMaxChars + ".",
                default_value = DefaultMaxChars
            });
            parameters.required = new List<string> { "url" };
            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // An incomplete call or empty arguments yield null, not an error result.
            if (!isComplete)
                return null;

            if (string.IsNullOrWhiteSpace(args))
                return null;

            var parsed = ParseFunctionArgs<Args>(args);
            if (parsed == null)
                return new ToolCallResult { Error = "Invalid arguments" };

            if (string.IsNullOrWhiteSpace(parsed.Url))
                return new ToolCallResult { Error = "url is required" };

            try
            {
                // FetchAsync may throw SafeHttpFetchException, which is handled separately below
                // so its public message can be returned.
                var fetched = await SafeHttpFetcher.FetchAsync(parsed.Url, _trust);
                var contentType = fetched.ContentType;
                var data = fetched.Data;
                // PDF detection runs first, so a URL ending in .pdf is treated as a PDF even when
                // the content type names HTML.
                var isPdf = IsPdfContent(contentType, data, parsed.Url);
                // Any content type containing "html" counts, so both text/html and
                // application/xhtml+xml take the HTML path.
                var isHtml = !string.IsNullOrWhiteSpace(contentType) && contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isPdf)
                {
                    var pdfText = Ixrovik.Utils.PdfUtils.ExtractTextFromPdf(data, TraceLog) ?? string.Empty;
                    // The PDF path ignores selector and output, always reports "text", and cuts
                    // without setting Truncated or TotalChars.
                    if (parsed.MaxChars > 0 && pdfText.Length > parsed.MaxChars)
                    {
                        pdfText = pdfText.Substring(0, parsed.MaxChars);
                    }

                    var pdfResult = new ScrapeWebpageResult
                    {
                        Url = parsed.Url,
                        Selector = parsed.Selector,
                        Output = "text",
                        Content = pdfText
                    };

                    return new ToolCallResult { Json = JsonConvert.SerializeObject(pdfResult) };
                }

                if (!isHtml)
                {
                    // Non-HTML bodies use the header charset or fall back to UTF-8. They are
                    // entity-decoded and every whitespace run becomes one space, so line breaks
                    // are lost.
                    var encoding = GetEncodingFromContentType(contentType) ?? Encoding.UTF8;
                    var rawText = encoding.GetString(data) ?? string.Empty;
                    var decoded = WebUtility.HtmlDecode(rawText) ?? string.Empty;
                    var normalized = Regex.Replace(decoded, @"\s+", " ").Trim();

                    if (parsed.MaxChars > 0 && normalized.Length > parsed.MaxChars)
                    {
                        normalized = normalized.Substring(0, parsed.MaxChars);
                    }

                    var textResult = new ScrapeWebpageResult
                    {
                        Url = parsed.Url,
                        Selector = parsed.Selector,
                        Output = "text",
                        Content = normalized
                    };

                    return new ToolCallResult { Json = JsonConvert.SerializeObject(textResult) };
                }

                // Only the Content-Type charset is consulted; the HTML's own meta charset is not
                // read.
                var htmlText = (GetEncodingFromContentType(contentType) ?? Encoding.UTF8).GetString(data);
                var output = string.Equals(parsed.Output, "html", StringComparison.OrdinalIgnoreCase);

                // HTML output without a selector returns the page unparsed, scripts and styles
                // included.
                if (output && string.IsNullOrWhiteSpace(parsed.Selector))
                {
                    return Answer(parsed, "html", htmlText);
                }

                var doc = new HtmlDocument();
                doc.LoadHtml(htmlText);

                // Scripts and styles are removed before selection, so neither selected HTML nor
                // readable text contains them.
                var scriptsOrStyles = doc.DocumentNode.SelectNodes("//script|//style");
                if (scriptsOrStyles != null)
                {
                    foreach (var node in scriptsOrStyles)
                    {
                        node.Remove();
                    }
                }

                IEnumerable<HtmlNode> nodes;
                if (!string.IsNullOrWhiteSpace(parsed.Selector))
                {
                    nodes = SelectBySimpleSelector(doc, parsed.Selector);
                }
                else
                {
                    nodes = new List<HtmlNode> { doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode };
                }

                // A selector that matches nothing falls back to the whole document, not the body,
                // so the answer is the full page rather than empty.
                if (nodes == null || !nodes.Any())
                {
                    nodes = new List<HtmlNode> { doc.DocumentNode };
                }

                // In HTML mode, the outer HTML of each match is joined with newlines, in selection
                // order.
                var scraped = output
                    ? string.Join("\n", nodes.Select(such => such.OuterHtml))
                    : WebPageText.Readable(nodes);

                return Answer(parsed, output ? "html" : "text", scraped);
            }
            catch (SafeHttpFetchException ex)
            {
                // The reason and host go only to the trace log; the caller sees the public
                // message.
                TraceLog.Warn<ScrapeWebpageFunction>("Webpage scrape blocked or failed. Reason=" + ex.Reason + "; Host=" + (ex.NormalizedHost ?? "(unknown)"));
                return new ToolCallResult { Error = "Webpage scrape failed: " + ex.PublicMessage };
            }
            catch (Exception ex)
            {
                TraceLog.Error<ScrapeWebpageFunction>("Webpage scrape failed: " + ex.Message, ex);
                // The exception message is logged, but the caller gets only a generic error.
                return new ToolCallResult { Error = "Webpage scrape failed." };
            }
        }

        /// <summary>
        /// Handles three forms. "#main" uses GetElementbyId("main"), ".card" matches class tokens,
        /// and anything else becomes an XPath step, so "h2" selects //h2. An expression that fails
        /// to evaluate yields an empty sequence, which the caller turns into the whole-document
        /// fallback.
        /// </summary>
        private static IEnumerable<HtmlNode> SelectBySimpleSelector(HtmlDocument doc, string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
            {
                return new List<HtmlNode> { doc.DocumentNode };
            }

            try
            {
                if (selector.StartsWith("#"))
                {
                    var id = selector.Substring(1);
                    var node = doc.GetElementbyId(id);
                    return node != null ? new List<HtmlNode> { node } : Enumerable.Empty<HtmlNode>();
                }

                if (selector.StartsWith("."))
                {
                    var cls = selector.Substring(1);
                    // Padding the normalized class attribute with spaces matches whole tokens, so
                    // ".card" matches class="big card" but not class="card-body".
                    var nodes = doc.DocumentNode.SelectNodes("//*[contains(concat(' ', normalize-space(@class), ' '), ' " + cls + " ')]");
                    return nodes ?? Enumerable.Empty<HtmlNode>();
                }

                var tagName = selector.Trim();
                var tagNodes = doc.DocumentNode.SelectNodes("//" + tagName);
                return tagNodes ?? Enumerable.Empty<HtmlNode>();
            }
            catch
            {
                return Enumerable.Empty<HtmlNode>();
            }
        }

        /// <summary>
        /// Checks the content type, then a .pdf URL ending, then the data itself through
        /// PdfUtils.IsPdfData.
        /// </summary>
        private static bool IsPdfContent(string contentType, byte[] data, string url)
        {
            if (!string.IsNullOrWhiteSpace(contentType) && contentType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrWhiteSpace(url) && url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return true;

            return Ixrovik.Utils.PdfUtils.IsPdfData(data);
        }

        /// <summary>
        /// For "text/html; charset=utf-8", the text after "charset=" is "utf-8", cut at any later
        /// ';'. A missing charset or an unknown name gives null, and callers then use UTF-8.
        /// </summary>
        private static Encoding GetEncodingFromContentType(string contentType)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(contentType)) return null;

                const string charsetKey = "charset=";
                var idx = contentType.IndexOf(charsetKey, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return null;

                var charsetPart = contentType.Substring(idx + charsetKey.Length).Trim().Trim('"', '\'');
                var semiColonIdx = charsetPart.IndexOf(';');
                if (semiColonIdx >= 0) charsetPart = charsetPart.Substring(0, semiColonIdx);

                return Encoding.GetEncoding(charsetPart);
            }
            catch
            {
                return null;
            }
        }
    }
}
