/*
 * Implements an agent tool that downloads a URL and returns its content as JSON. ExecuteAsync
 * validates the arguments and reads the whole response into memory. It then picks one of four
 * outputs: extracted PDF text, decoded plain text for non-HTML bodies, raw HTML when no selector
 * is given, or selector-matched content as HTML or text. SelectBySimpleSelector, IsPdfContent and
 * GetEncodingFromContentType serve those branches, and each branch applies the same MaxChars
 * truncation. Failures during download or processing are logged and returned as an error result
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Scrapes a webpage and returns either raw html or extracted text based on an optional CSS selector.
/// </summary>
public class ScrapeWebpageFunction : BaseAgentFunction
{
    public ScrapeWebpageFunction(ITraceLog traceLog) : base(traceLog)
    {
    }

    public override string FunctionName => "scrape-webpage";

    public override string Description =>
        "Fetches a webpage and extracts content. Optionally filter by CSS selector and choose text or HTML output.";

    public override string DefaultFolderName => "Research";

    /// <summary>
    /// Describes the tool's arguments to the model; only url is required, and the defaults shown
    /// match those on Args.
    /// </summary>
    public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
    {
        var parameters = new GptFunctionParameters
        {
            type = "object",
            properties = new Dictionary<string, GptFunctionParameter>
            {
                {
                    "url", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Absolute URL to fetch (http/https)."
                    }
                },
                {
                    "selector", new GptFunctionParameter
                    {
                        type = "string",
                        description = "Optional. CSS selector to filter content. If omitted, uses full page."
                    }
                },
                {
                    "output", new GptFunctionParameter
                    {
                        type = "string",
                        Enum = new List<string> { "text", "html" },
                        description = "Optional. Return plain text or HTML. Defaults to text.",
                        default_value = "text"
                    }
                },
                {
                    "maxChars", new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Trim output to this many characters (0 = no limit).",
                        default_value = 8000
                    }
                }
            },
            required = new List<string> { "url" }
        };

        return Task.FromResult(parameters);
    }

    public override async Task<ToolCallResult?> ExecuteAsync(string args, string callId, bool isComplete,
        AgentFunctionCallContext context, User? user = null)
    {
        // Returns null while the call is incomplete or args is blank, so partial argument text is
        // never parsed; bad input after that gets an error result instead.
        if (!isComplete) return null;
        if (string.IsNullOrWhiteSpace(args)) return null;

        var parsed = ParseFunctionArgs<Args>(args);
        if (parsed == null) return new ToolCallResult { Error = "Invalid arguments" };
        if (string.IsNullOrWhiteSpace(parsed.Url)) return new ToolCallResult { Error = "url is required" };
        if (!parsed.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !parsed.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new ToolCallResult { Error = "Only http/https URLs are supported" };
        }

        try
        {
            using var web = new WebClient();
            web.Headers.Add("User-Agent", "AlpacaEditorBot/1.0");
            // The full body is copied into a byte array before any branch runs, because PDF
            // detection and text decoding both work on the complete data.
            using var responseStream = await web.OpenReadTaskAsync(parsed.Url);
            var contentType = web.ResponseHeaders?["Content-Type"];
            byte[] data;
            using (var ms = new MemoryStream())
            {
                await responseStream.CopyToAsync(ms);
                data = ms.ToArray();
            }

            // PDF detection runs before the HTML test, so a URL ending in .pdf takes the PDF path
            // even when the Content-Type says html. A missing Content-Type makes isHtml false,
            // sending a non-PDF body to the plain-text branch.
            var isPdf = IsPdfContent(contentType, data, parsed.Url);
            var isHtml = !string.IsNullOrWhiteSpace(contentType) && contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;

            if (isPdf)
            {
                var pdfText = PdfUtils.ExtractTextFromPdf(data, TraceLog);
                var content = pdfText ?? string.Empty;
                // A MaxChars of zero or below means no limit. With the default of 8000, a
                // 12000-character result keeps its first 8000 characters.
                if (parsed.MaxChars > 0 && content.Length > parsed.MaxChars)
                {
                    content = content.Substring(0, parsed.MaxChars);
                }

                var resultPdf = new ScrapeWebpageResult
                {
                    Url = parsed.Url,
                    Selector = parsed.Selector,
                    Output = "text",
                    Content = content
                };

                return new ToolCallResult { Json = JsonConvert.SerializeObject(resultPdf) };
            }

            // Non-HTML bodies are decoded with the declared charset or UTF-8, entity-decoded, and
            // every whitespace run is collapsed to one space.
            if (!isHtml)
            {
                var encoding = GetEncodingFromContentType(contentType) ?? Encoding.UTF8;
                var text = encoding.GetString(data);
                text = WebUtility.HtmlDecode(text);
                var content = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
                if (parsed.MaxChars > 0 && content.Length > parsed.MaxChars)
                {
                    content = content.Substring(0, parsed.MaxChars);
                }

                var resultText = new ScrapeWebpageResult
                {
                    Url = parsed.Url,
                    Selector = parsed.Selector,
                    Output = "text",
                    Content = content
                };

                return new ToolCallResult { Json = JsonConvert.SerializeObject(resultText) };
            }

            var htmlEncoding = GetEncodingFromContentType(contentType) ?? Encoding.UTF8;
            var html = htmlEncoding.GetString(data);

            // Without a selector, the page is returned as raw HTML, scripts included, with Output
            // set to html whatever output was requested.
            if (string.IsNullOrWhiteSpace(parsed.Selector))
            {
                var rawContent = html;
                if (parsed.MaxChars > 0 && rawContent.Length > parsed.MaxChars)
                {
                    rawContent = rawContent.Substring(0, parsed.MaxChars);
                }

                var resultRaw = new ScrapeWebpageResult
                {
                    Url = parsed.Url,
                    Selector = parsed.Selector,
                    Output = "html",
                    Content = rawContent
                };

                return new ToolCallResult { Json = JsonConvert.SerializeObject(resultRaw) };
            }

            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            // remove scripts/styles
            var removeNodes = doc.DocumentNode.SelectNodes("//script|//style");
            // Scripts and styles are removed before selection, so their contents never appear in
            // the InnerText or OuterHtml of a selected ancestor.
            if (removeNodes != null)
            {
                foreach (var n in removeNodes) n.Remove();
            }

            IEnumerable<HtmlNode> nodes = SelectBySimpleSelector(doc, parsed.Selector);

            // When nothing matches, or the selector fails, the whole document is used instead of
            // returning empty content.
            if (nodes == null || !nodes.Any()) nodes = new List<HtmlNode> { doc.DocumentNode };

            string selectedContent;
            // Only "html" (in any case) yields markup; every other output value takes the text
            // branch, and the result still echoes that value as given.
            if (string.Equals(parsed.Output, "html", StringComparison.OrdinalIgnoreCase))
            {
                selectedContent = string.Join("\n", nodes.Select(n => n.OuterHtml));
            }
            else
            {
                // concatenate inner text
                var text = string.Join("\n\n", nodes.Select(n => n.InnerText ?? string.Empty));
                // decode and clean
                text = WebUtility.HtmlDecode(text);
                // Matches are joined with blank lines first, but this collapse also turns those
                // separators into single spaces.
                selectedContent = Regex.Replace(text, @"\s+", " ").Trim();
            }

            if (parsed.MaxChars > 0 && selectedContent != null && selectedContent.Length > parsed.MaxChars)
            {
                selectedContent = selectedContent.Substring(0, parsed.MaxChars);
            }

            var resultObj = new ScrapeWebpageResult
            {
                Url = parsed.Url,
                Selector = parsed.Selector,
                Output = parsed.Output ?? "text",
                Content = selectedContent
            };

            return new ToolCallResult { Json = JsonConvert.SerializeObject(resultObj) };
        }
        catch (Exception ex)
        {
            // Any exception is logged, including WebClient's WebException for network failures and
            // HTTP error statuses, and its message is returned as the error text.
            TraceLog.Error<ScrapeWebpageFunction>("Webpage scrape failed: " + ex.Message, ex);
            return new ToolCallResult { Error = "Webpage scrape failed: " + ex.Message };
        }
    }

    // Minimal type for function args
    public class Args
    {
        public string Url { get; set; }
        public string Selector { get; set; }
        /// <summary>
        /// These defaults stand when parsing leaves the values unset; an explicit maxChars of 0
        /// turns truncation off.
        /// </summary>
        public string Output { get; set; } = "text";
        public int MaxChars { get; set; } = 8000;
    }

    /// <summary>
    /// Handles three selector forms: #id, .class, and anything else treated as an XPath step after
    /// //.
    /// </summary>
    private static IEnumerable<HtmlNode> SelectBySimpleSelector(HtmlDocument doc, string selector)
    {
        if (string.IsNullOrWhiteSpace(selector)) return new List<HtmlNode> { doc.DocumentNode };
        try
        {
            // "#main" looks up the element whose id is main and returns at most one node.
            if (selector.StartsWith("#"))
            {
                var id = selector.Substring(1);
                var node = doc.GetElementbyId(id);
                return node == null ? Enumerable.Empty<HtmlNode>() : new List<HtmlNode> { node };
            }
            if (selector.StartsWith("."))
            {
                var cls = selector.Substring(1);
                // get any elements that contain the class (simple contains)
                var nodes = doc.DocumentNode.SelectNodes("//*[contains(concat(' ', normalize-space(@class), ' '), ' " + cls + " ')]");
                return nodes ?? Enumerable.Empty<HtmlNode>();
            }
            // treat as tag name or simple descendant selector: try to find tag name
            var tag = selector.Trim();
            // Other selectors are prefixed with //, so "article" finds every article element; text
            // that is not valid XPath throws, and the catch below turns that into an empty result.
            var tnodes = doc.DocumentNode.SelectNodes("//" + tag);
            return tnodes ?? Enumerable.Empty<HtmlNode>();
        }
        catch
        {
            return Enumerable.Empty<HtmlNode>();
        }
    }

    /// <summary>
    /// Treats the content as PDF if the Content-Type mentions pdf, the URL ends in .pdf, or
    /// PdfUtils recognises the bytes, tested in that order.
    /// </summary>
    private static bool IsPdfContent(string? contentType, byte[]? data, string url)
    {
        if (!string.IsNullOrWhiteSpace(contentType) && contentType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if (!string.IsNullOrWhiteSpace(url) && url.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            return true;
        return PdfUtils.IsPdfData(data);
    }

    /// <summary>
    /// Extracts the charset parameter from a Content-Type value; for "text/html; charset=utf-8" it
    /// returns UTF-8. A missing or unrecognised charset returns null, and callers then fall back to
    /// UTF-8.
    /// </summary>
    private static Encoding GetEncodingFromContentType(string? contentType)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(contentType)) return null;
            var marker = "charset=";
            var idx = contentType.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var enc = contentType.Substring(idx + marker.Length).Trim().Trim('"', '\'');
            // Cuts off any parameters that follow the charset value.
            var semi = enc.IndexOf(';');
            if (semi >= 0) enc = enc.Substring(0, semi);
            return Encoding.GetEncoding(enc);
        }
        catch { return null; }
    }
}
