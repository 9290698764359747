/*
 * Turns a file's bytes into text, choosing a reader from the lower-cased extension and content
 * type. Plain-text formats are decoded as UTF-8 and PDFs go to a PdfParser. XLSX and PPTX are
 * opened as zip archives and their XML parts are stripped of tags. DOCX is walked with the Open
 * XML SDK into paragraph, list, table and spacing blocks, which are returned as indented JSON
 * rather than plain text; paragraph runs become HTML fragments with escaped text, <b>/<i> tags and
 * links whose targets pass a scheme check. Failures are logged and mostly surface as null, but the
 * DOCX walk keeps the blocks it built before an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using Ixrovik.Utils;

namespace Ixrovik.Services
{
    /// <summary>
    /// Holds no state besides the trace log; every helper works only on its arguments and local
    /// variables.
    /// </summary>
    public class DocumentTextExtractor : IDocumentTextExtractor
    {
        private readonly ITraceLog _traceLog;

        public DocumentTextExtractor(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }
        public async Task<string> ExtractTextAsync(byte[] fileContent, string contentType, string fileName)
        {
            // Null or zero-length content returns null before anything is logged, so the caller
            // gets the same null it gets for an unsupported type.
            if (fileContent == null || fileContent.Length == 0)
                return null;

            try
            {
                // A null file name becomes an empty extension and a null content type an empty
                // string, so the Contains checks below cannot hit null; both are lower-cased, so
                // '.PDF' and 'Application/PDF' still match.
                var fileExtension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
                var mimeType = contentType?.ToLowerInvariant() ?? "";

                // Text files
                if (IsTextFile(fileExtension, mimeType))
                {
                    // Any content type containing 'text/' lands here first, including text/csv,
                    // text/markdown and text/xml, so the later branches only decide for other
                    // content types; every plain-text branch decodes the same way.
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // JSON files
                if (fileExtension == ".json" || mimeType.Contains("json"))
                {
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // CSV files
                if (fileExtension == ".csv" || mimeType.Contains("csv"))
                {
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // Markdown files
                if (fileExtension == ".md" || fileExtension == ".markdown")
                {
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // Code files
                if (IsCodeFile(fileExtension))
                {
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // PDF files
                if (fileExtension == ".pdf" || mimeType.Contains("pdf"))
                {
                    // ExtractTextFromPdfAsync catches its own errors, so a broken PDF yields null
                    // with a PDF-specific log entry instead of reaching the catch below.
                    return await ExtractTextFromPdfAsync(fileContent);
                }

                // Excel files
                if (fileExtension == ".xlsx" || mimeType.Contains("spreadsheetml") || mimeType.Contains("xlsx"))
                {
                    return await ExtractTextFromXlsxAsync(fileContent);
                }

                // PowerPoint files
                if (fileExtension == ".pptx" || mimeType.Contains("presentationml") || mimeType.Contains("pptx"))
                {
                    return await ExtractTextFromPptxAsync(fileContent);
                }

                // Word documents
                if (fileExtension == ".docx" || mimeType.Contains("wordprocessingml") || mimeType.Contains("docx"))
                {
                    // Unlike the other branches this returns a JSON document of content blocks,
                    // not plain text; a body that cannot be read still serialises, with an empty
                    // or partial Content list.
                    return ExtractTextFromDocx(fileContent);
                }

                // XML files
                if (fileExtension == ".xml" || mimeType.Contains("xml"))
                {
                    // This check has to stay after the Office checks: the standard Office content
                    // types contain 'openxmlformats' and therefore 'xml', so reaching this branch
                    // first would send XLSX, PPTX and DOCX bytes to the UTF-8 decoder.
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // Reached for anything not matched above, for example a .doc or .xls file with a
                // binary Office content type; it is logged as a warning, not an error.
                _traceLog.Warn<DocumentTextExtractor>($"Unsupported file type for text extraction: {fileName} (ContentType: {contentType})");
                return null;
            }
            catch (Exception ex)
            {
                // Any exception that escapes a reader is logged with the file name and turned into
                // null.
                _traceLog.Error<DocumentTextExtractor>($"Error extracting text from document {fileName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Matches '.txt' or any content type containing 'text/', so text/html, for example, is
        /// also returned as raw decoded text with its markup.
        /// </summary>
        private bool IsTextFile(string fileExtension, string mimeType)
        {
            return fileExtension == ".txt" || 
                   mimeType.Contains("text/plain") ||
                   mimeType.Contains("text/");
        }

        /// <summary>
        /// Exact comparison against a fixed list; the caller has already lower-cased the extension,
        /// so '.CS' still matches. YAML extensions are included here too.
        /// </summary>
        private bool IsCodeFile(string fileExtension)
        {
            var codeExtensions = new[] { ".cs", ".js", ".ts", ".tsx", ".jsx", ".py", ".java", ".cpp", ".c", ".h", ".hpp", 
                                         ".cshtml", ".razor", ".vb", ".php", ".rb", ".go", ".rs", ".swift", ".kt", 
                                         ".scala", ".sql", ".sh", ".ps1", ".bat", ".yaml", ".yml" };
            return Array.Exists(codeExtensions, ext => fileExtension == ext);
        }

        /// <summary>
        /// Returns an already-completed task, so awaiting it does no asynchronous work. UTF-8 is
        /// tried first and the system default encoding is the fallback.
        /// </summary>
        private Task<string> ExtractTextFromPlainTextAsync(byte[] fileContent)
        {
            try
            {
                var text = Encoding.UTF8.GetString(fileContent);
                return Task.FromResult(text);
            }
            catch
            {
                // Try with different encoding
                var text = Encoding.Default.GetString(fileContent);
                return Task.FromResult(text);
            }
        }

        private Task<string> ExtractTextFromPdfAsync(byte[] fileContent)
        {
            try
            {
                // Repeats the caller's empty check so this method also returns null for empty
                // input when it is called directly.
                if (fileContent == null || fileContent.Length == 0)
                    return Task.FromResult<string>(null);

                var parser = new PdfParser(fileContent);

                // The parser's result is returned unchanged, including a null.
                var text = parser.ExtractPreferredText(null);

                return Task.FromResult(text);
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from PDF", ex);
                return Task.FromResult<string>(null);
            }
        }

        private async Task<string> ExtractTextFromXlsxAsync(byte[] fileContent)
        {
            try
            {
                // Wraps the whole file in a read-only zip view; bytes that are not a zip archive
                // make ZipArchive throw, and the catch turns that into null.
                using var stream = new MemoryStream(fileContent);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                
                // Extract shared strings (text values)
                var sharedStringsEntry = archive.GetEntry("xl/sharedStrings.xml");
                // Selects worksheet parts by path; relationship files under xl/worksheets/_rels
                // end in '.rels' and fail the '.xml' name check. Sheets are read in archive entry
                // order, not sorted.
                var sheets = archive.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/") && e.Name.EndsWith(".xml")).ToList();
                
                // The output is the shared-string table as one line, followed by one line per
                // worksheet, each flattened by ExtractTextFromXml.
                var textBuilder = new StringBuilder();

                // Extract shared strings
                if (sharedStringsEntry != null)
                {
                    using var stringStream = sharedStringsEntry.Open();
                    using var reader = new StreamReader(stringStream);
                    var xmlContent = await reader.ReadToEndAsync();
                    // All shared strings collapse into a single space-separated line; they are not
                    // matched to the cells that use them.
                    var strings = ExtractTextFromXml(xmlContent);
                    if (!string.IsNullOrEmpty(strings))
                        textBuilder.AppendLine(strings);
                }

                // Extract text from each sheet
                foreach (var sheet in sheets)
                {
                    using var sheetStream = sheet.Open();
                    using var reader = new StreamReader(sheetStream);
                    var xmlContent = await reader.ReadToEndAsync();
                    // Every text node in the sheet XML is kept, so cell values also appear here,
                    // in the order they occur in the XML.
                    var sheetText = ExtractTextFromXml(xmlContent);
                    if (!string.IsNullOrEmpty(sheetText))
                        textBuilder.AppendLine(sheetText);
                }

                // A workbook with no readable text yields an empty string, not null.
                return textBuilder.ToString();
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from XLSX", ex);
                return null;
            }
        }

        private async Task<string> ExtractTextFromPptxAsync(byte[] fileContent)
        {
            try
            {
                using var stream = new MemoryStream(fileContent);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                
                // Matches slide parts such as ppt/slides/slide1.xml in archive entry order,
                // without sorting by slide number; slide layouts and notes sit in other folders
                // and do not match the prefix.
                var slides = archive.Entries.Where(e => e.FullName.StartsWith("ppt/slides/") && e.Name.EndsWith(".xml")).ToList();
                var textBuilder = new StringBuilder();

                foreach (var slide in slides)
                {
                    using var slideStream = slide.Open();
                    using var reader = new StreamReader(slideStream);
                    var xmlContent = await reader.ReadToEndAsync();
                    var slideText = ExtractTextFromXml(xmlContent);
                    if (!string.IsNullOrEmpty(slideText))
                        textBuilder.AppendLine(slideText);
                }

                // Each slide with text contributes one line; a deck without text gives an empty
                // string.
                return textBuilder.ToString();
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from PPTX", ex);
                return null;
            }
        }

        /// <summary>
        /// Flattens XML by replacing each tag with a space, decoding entities, then collapsing
        /// whitespace. For example '&lt;a:t&gt;Q&amp;amp;A&lt;/a:t&gt;&lt;a:t&gt;Notes&lt;/a:t&gt;'
        /// becomes ' Q&amp;amp;A  Notes ', then ' Q&amp;A  Notes ', then 'Q&amp;A Notes'. Decoding
        /// runs after tag removal, so an encoded '&amp;lt;' survives as literal text instead of
        /// being stripped as a tag.
        /// </summary>
        private string ExtractTextFromXml(string xmlContent)
        {
            // Remove XML tags and extract text content
            var textOnly = Regex.Replace(xmlContent, @"<[^>]+>", " ");
            // Decode XML entities
            textOnly = System.Net.WebUtility.HtmlDecode(textOnly);
            // Clean up excessive whitespace
            textOnly = Regex.Replace(textOnly, @"\s+", " ");
            return textOnly.Trim();
        }

        /// <summary>
        /// Maps the structured blocks onto Models.DocxContentBlock with lower-case type names,
        /// filling only the field each kind uses (Html for paragraph and list, Rows for table,
        /// Lines for spacing), then serialises the wrapper to indented JSON.
        /// </summary>
        private string ExtractTextFromDocx(byte[] fileContent)
        {
            try
            {
                var contentBlocks = ExtractStructuredContentFromDocx(fileContent);
                
                // Convert internal blocks to unified model
                var content = contentBlocks.Select(block => 
                {
                    switch (block.Type)
                    {
                        case DocxContentType.Paragraph:
                            return new Models.DocxContentBlock { Type = "paragraph", Html = block.Html, Rows = null, Lines = 0 };
                        case DocxContentType.List:
                            return new Models.DocxContentBlock { Type = "list", Html = block.Html, Rows = null, Lines = 0 };
                        case DocxContentType.Table:
                            return new Models.DocxContentBlock { Type = "table", Html = null, Rows = block.Rows, Lines = 0 };
                        case DocxContentType.Spacing:
                            return new Models.DocxContentBlock { Type = "spacing", Html = null, Rows = null, Lines = block.Lines };
                        // Enum values not listed above are kept as 'unknown' along with their
                        // HTML, so no block is dropped.
                        default:
                            return new Models.DocxContentBlock { Type = "unknown", Html = block.Html, Rows = null, Lines = 0 };
                    }
                }).ToList();
                
                var result = new Models.DocxContentResult { Content = content };
                
                // Return as JSON
                return JsonConvert.SerializeObject(result, Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Reached only if mapping or serialisation fails, because
                // ExtractStructuredContentFromDocx catches its own errors.
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from DOCX", ex);
                return null;
            }
        }

        /// <summary>
        /// Walks the body's top-level paragraphs and tables once, in document order, holding three
        /// pieces of pending state: list items not yet emitted, paragraphs not yet emitted, and a
        /// count of skipped blank paragraphs. Example: 'A', '', '', '• x', '• y', 'B' gives
        /// Paragraph(A), Spacing(2),
        /// List(&lt;ul&gt;&lt;li&gt;x&lt;/li&gt;&lt;li&gt;y&lt;/li&gt;&lt;/ul&gt;), Paragraph(B).
        /// Other body children, such as section properties, are ignored without flushing anything.
        /// After an exception, the blocks already emitted are returned and pending items are lost.
        /// </summary>
        public List<DocxContentBlock> ExtractStructuredContentFromDocx(byte[] fileContent)
        {
            var content = new List<DocxContentBlock>();
            
            try
            {
                using var stream = new MemoryStream(fileContent);
                // Opened read-only; bytes that are not a Word package throw here, and the catch
                // leaves the list empty.
                using var document = WordprocessingDocument.Open(stream, false);
                
                var body = document.MainDocumentPart?.Document?.Body;
                // A package without a main part or body yields no blocks rather than an error.
                if (body == null)
                    return content;

                var listItems = new List<string>();
                var paragraphGroup = new List<string>();
                bool inList = false;
                int emptyLineCount = 0;

                // Grouping only delays emission: the group is written out whenever a list, table
                // or spacing block must come next, which keeps document order.
                void FlushParagraphGroup()
                {
                    if (paragraphGroup.Any())
                    {
                        // Add each paragraph as separate block without wrapper div
                        foreach (var paragraph in paragraphGroup)
                        {
                            content.Add(new DocxContentBlock
                            {
                                Type = DocxContentType.Paragraph,
                                Html = paragraph
                            });
                        }
                        
                        paragraphGroup.Clear();
                    }
                }

                // Wraps all pending items into one List block through ConvertToHtmlList; resetting
                // inList means the next list item starts a new list.
                void FlushList()
                {
                    if (inList && listItems.Any())
                    {
                        var listItemsConcat = ConvertToHtmlList(listItems);
                        content.Add(new DocxContentBlock
                        {
                            Type = DocxContentType.List,
                            Html = listItemsConcat
                        });
                        listItems.Clear();
                        inList = false;
                    }
                }

                foreach (var element in body.Elements())
                {
                    if (element is Paragraph paragraph)
                    {
                        // InnerText joins all descendant text, so a paragraph holding only an
                        // image, a break or spaces counts as blank.
                        var paragraphText = paragraph.InnerText?.Trim() ?? "";

                        if (string.IsNullOrWhiteSpace(paragraphText))
                        {
                            // Consecutive blank paragraphs are counted, not emitted, and become
                            // one Spacing block when the next text or table arrives; three blank
                            // paragraphs give Lines = 3.
                            emptyLineCount++;
                            continue;
                        }

                        // Add line spacing as separate block if there were empty lines
                        if (emptyLineCount > 0)
                        {
                            // Pending list items and paragraphs are emitted before the spacing, so
                            // the Spacing block lands between the content it separated.
                            FlushList();
                            FlushParagraphGroup();
                                content.Add(new DocxContentBlock
                            {
                                Type = DocxContentType.Spacing,
                                Lines = emptyLineCount
                            });
                            emptyLineCount = 0;
                        }

                        // Consecutive list paragraphs, whether numbered or detected by leading
                        // text, build up one list; two lists with no blank or plain paragraph
                        // between them merge into a single block.
                        if (IsListItem(paragraph))
                        {
                            // If we were in a paragraph group, flush it first
                            FlushParagraphGroup();
                            
                            // Add to list
                            var formattedText = ExtractFormattedText(paragraph);
                            listItems.Add(formattedText);
                            inList = true;
                        }
                        else
                        {
                            // If we were in a list, flush it first
                            FlushList();
                                
                                // Add to paragraph group
                                var formattedText = ExtractFormattedText(paragraph);
                                paragraphGroup.Add(formattedText);
                        }
                    }
                    else if (element is Table table)
                    {
                        // Add line spacing as separate block if there were empty lines
                        if (emptyLineCount > 0)
                        {
                            FlushList();
                            FlushParagraphGroup();
                            content.Add(new DocxContentBlock
                            {
                                Type = DocxContentType.Spacing,
                                Lines = emptyLineCount
                            });
                            emptyLineCount = 0;
                        }

                        // Flush any pending paragraph group or list before table
                        FlushList();
                        FlushParagraphGroup();
                        
                        // Add table as separate block
                        content.Add(new DocxContentBlock
                        {
                            Type = DocxContentType.Table,
                            Rows = ExtractTableRows(table)
                        });
                    }
                }

                // Handle trailing empty lines
                if (emptyLineCount > 0)
                {
                    // Blank paragraphs at the end of the body still produce a final Spacing block,
                    // after any pending content is emitted.
                    FlushList();
                    FlushParagraphGroup();
                    content.Add(new DocxContentBlock
                    {
                        Type = DocxContentType.Spacing,
                        Lines = emptyLineCount
                    });
                }
                
                // Close any open list or paragraph group
                FlushList();
                FlushParagraphGroup();
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting structured content from DOCX", ex);
            }

            // Also returned after an exception, holding whatever blocks were completed before it.
            return content;
        }

        /// <summary>
        /// Checks only the paragraph's own ParagraphProperties for numbering, so numbering that
        /// comes from a paragraph style alone is not seen here; otherwise it falls back to the
        /// leading text.
        /// </summary>
        private bool IsListItem(Paragraph paragraph)
        {
            // Check if paragraph has numbering properties (indicates list item)
            var paragraphProperties = paragraph.ParagraphProperties;
            if (paragraphProperties?.NumberingProperties != null)
            {
                return true;
            }

            // Check if text starts with bullet points or numbers
            var text = paragraph.InnerText?.Trim() ?? "";
            // The trimmed text is tested against a fixed set of bullet characters, then against
            // ^\s*(\d+\.|\w\.). '12. Total' matches through the digits and 'b. Item' through a
            // single word character plus a period; only the start is anchored, so any text may
            // follow.
            if (!string.IsNullOrEmpty(text))
            {
                // Check for common bullet point characters
                if (text.StartsWith("•") || text.StartsWith("·") || text.StartsWith("-") || text.StartsWith("*") || 
                    text.StartsWith("○") || text.StartsWith("■") || text.StartsWith("□") || text.StartsWith("►") || text.StartsWith("▪"))
                {
                    return true;
                }
                
                // Check for numbered lists (1., 2., a), etc.)
                if (Regex.IsMatch(text, @"^\s*(\d+\.|\w\.)"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds an HTML fragment for one paragraph by walking its direct children with an index
        /// that some branches move forward by more than one. Complex-field hyperlinks, HYPERLINK
        /// field codes, runs merged by matching formatting, and Hyperlink elements each produce
        /// escaped text, &lt;b&gt;/&lt;i&gt; tags or &lt;a&gt; links; other child kinds add
        /// nothing.
        /// </summary>
        private string ExtractFormattedText(Paragraph paragraph)
        {
            var htmlBuilder = new StringBuilder();
            var runs = paragraph.Elements().ToList();
            int i = 0;
            
            while (i < runs.Count)
            {
                var element = runs[i];
                
                // Check for complex field hyperlinks first
                if (element is Run run)
                {
                    // Only the first FieldChar in a run is examined; a Begin hands the whole child
                    // list to ParseComplexField.
                    var fieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    
                    // If we find a Begin field char, try to parse as complex hyperlink field
                    if (fieldChar != null && fieldChar.FieldCharType == FieldCharValues.Begin)
                    {
                        // A field that is not a hyperlink yields null and processing falls
                        // through, so its Begin run is handled like an ordinary run below.
                        var hyperlinkField = ParseComplexField(runs, i);
                        if (hyperlinkField != null)
                        {
                            if (hyperlinkField.IsHyperlink)
                            {
                                htmlBuilder.Append(BuildLink(hyperlinkField.Url, hyperlinkField.DisplayText));
                            }
                            else
                            {
                                htmlBuilder.Append(hyperlinkField.DisplayText);
                            }
                            // If no End field char followed, EndIndex equals the Begin index, so
                            // only the Begin run is skipped and the following runs are read again
                            // as ordinary runs.
                            i = hyperlinkField.EndIndex; // Jump to end of field
                            i++; // Move past the End field char
                            continue;
                        }
                    }
                    
                    // Check for field codes containing hyperlinks
                    var fieldCode = run.Elements<FieldCode>().FirstOrDefault();
                    // Handles a HYPERLINK instruction in a run not reached through a successful
                    // complex-field parse; the link text comes from the following runs up to the
                    // next field char, and falls back to the URL itself.
                    if (fieldCode != null && fieldCode.Text.Contains("HYPERLINK"))
                    {
                        // Parse HYPERLINK instruction
                        var hyperlinkUrl = ParseHyperlinkInstruction(fieldCode.Text);
                        if (hyperlinkUrl != null)
                        {
                            // Look for the display text in the next runs until we find the result
                            var displayText = GetFieldDisplayText(runs, i + 1);
                            // GetFieldDisplayText returns raw text, so it is escaped here, whereas
                            // the complex-field DisplayText above is already escaped HTML.
                            htmlBuilder.Append(BuildLink(hyperlinkUrl, EncodeText(displayText ?? hyperlinkUrl)));
                            i++;
                            continue;
                        }
                    }
                    
                    var runText = run.InnerText;
                    if (!string.IsNullOrEmpty(runText))
                    {
                        var runProperties = run.RunProperties;
                        
                        // Check for bold and italic
                        bool isBold = runProperties?.Bold != null;
                        // Formatting is judged only by whether Bold and Italic elements are
                        // present on the run; underline, colour and other properties are not
                        // carried over.
                        bool isItalic = runProperties?.Italic != null;
                        
                        // Peek ahead to see if the next run has the same formatting
                        var currentRunText = new StringBuilder(runText);
                        int j = i + 1;
                        // Following runs with the same bold/italic pair are merged into this one,
                        // so 'Hel' and 'lo' both bold give <b>Hello</b> rather than
                        // <b>Hel</b><b>lo</b>. Empty runs are passed over without ending the
                        // stretch; a non-Run child or a formatting change ends it.
                        while (j < runs.Count() && runs.ElementAt(j) is Run nextRun)
                        {
                            var nextRunText = nextRun.InnerText;
                            if (string.IsNullOrEmpty(nextRunText))
                            {
                                j++;
                                continue;
                            }
                            
                            var nextRunProperties = nextRun.RunProperties;
                            bool nextIsBold = nextRunProperties?.Bold != null;
                            bool nextIsItalic = nextRunProperties?.Italic != null;
                            
                            // If formatting matches, combine the text
                            if (isBold == nextIsBold && isItalic == nextIsItalic)
                            {
                                currentRunText.Append(nextRunText);
                                j++;
                            }
                            else
                            {
                                break;
                            }
                        }
                        
                        // Text is XML-escaped before tags are added, so a literal '<' in the
                        // document becomes '&lt;' and only the tags built here act as markup.
                        var combinedText = EncodeText(currentRunText.ToString());
                        
                        if (isItalic)
                        {
                            combinedText = $"<i>{combinedText}</i>";
                        }
                        
                        // Italic is wrapped first, so a bold italic stretch becomes
                        // <b><i>text</i></b>.
                        if (isBold)
                        {
                            combinedText = $"<b>{combinedText}</b>";
                        }
                        
                        htmlBuilder.Append(combinedText);
                        
                        // Skip the runs we've already processed
                        i = j - 1;
                    }
                }
                else if (element is Hyperlink hyperlink)
                {
                    // A Hyperlink element's text is taken whole, without bold or italic; its
                    // relationship id is resolved through the main part's hyperlink relationships
                    // to get the target.
                    var linkText = hyperlink.InnerText;
                    if (!string.IsNullOrEmpty(linkText))
                    {
                        // Try to get the URL from the hyperlink relationship
                        string url = null;
                        
                        if (hyperlink.Id != null)
                        {
                            // Lookup failures are swallowed so the text is still emitted without a
                            // link; a hyperlink with no Id, such as an internal anchor, also ends
                            // up as plain text.
                            try 
                            {
                                var hyperlinkRelationship = paragraph.Ancestors<Document>().First().MainDocumentPart
                                    .HyperlinkRelationships.FirstOrDefault(r => r.Id == hyperlink.Id.Value);
                                url = hyperlinkRelationship?.Uri?.ToString();
                            }
                            catch
                            {
                            }
                        }
                        
                        // If we found a URL, create an HTML link
                        if (!string.IsNullOrEmpty(url))
                        {
                            htmlBuilder.Append(BuildLink(url, EncodeText(linkText)));
                        }
                        else
                        {
                            htmlBuilder.Append(EncodeText(linkText));
                        }
                    }
                }
                
                i++;
            }
            
            // Falls back to the escaped paragraph text when no child produced output, for example
            // when the text sits inside a simple field rather than a Run or Hyperlink.
            return htmlBuilder.Length > 0 ? htmlBuilder.ToString().Trim() : EncodeText(paragraph.InnerText?.Trim() ?? "");
        }

        /// <summary>
        /// SecurityElement.Escape replaces the five XML special characters; null stays null.
        /// </summary>
        private static string EncodeText(string text)
        {
            return text == null ? null : SecurityElement.Escape(text);
        }

        /// <summary>
        /// A URL that fails IsLinkableUrl is dropped and only the inner HTML is kept, so the text
        /// survives without an anchor; an accepted URL is escaped for the href attribute.
        /// </summary>
        private static string BuildLink(string url, string innerHtml)
        {
            if (!IsLinkableUrl(url))
                return innerHtml;

            return $"<a href=\"{EncodeText(url)}\">{innerHtml}</a>";
        }

        /// <summary>
        /// Absolute URLs pass only for the http, https, mailto, ftp and file schemes; blank or
        /// unparseable input is rejected.
        /// </summary>
        private static bool IsLinkableUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.RelativeOrAbsolute, out var uri))
                return false;

            // For a relative reference, a colon is allowed only after a '/', '?' or '#'. In
            // 'docs/a:b' the '/' at index 4 precedes the ':' at index 6, so it passes; 'page.html'
            // has no colon and passes; a colon ahead of every such separator fails.
            if (!uri.IsAbsoluteUri)
            {
                var colon = url.IndexOf(':');
                var separator = url.IndexOfAny(new[] { '/', '?', '#' });
                return colon < 0 || (separator >= 0 && separator < colon);
            }

            return uri.Scheme == Uri.UriSchemeHttp ||
                   uri.Scheme == Uri.UriSchemeHttps ||
                   uri.Scheme == Uri.UriSchemeMailto ||
                   uri.Scheme == Uri.UriSchemeFtp ||
                   uri.Scheme == Uri.UriSchemeFile;
        }
        
        /// <summary>
        /// Result of ParseComplexField; EndIndex is the position of the field's End run in the
        /// paragraph's child list, or the Begin position when no End was found.
        /// </summary>
        private sealed class FieldInfo
        {
            public bool IsHyperlink { get; set; }
            public string Url { get; set; }
            public string DisplayText { get; set; }
            public int EndIndex { get; set; }
        }
        
        /// <summary>
        /// Scans forward from the Begin run, skipping non-Run children. Before the Separate char,
        /// FieldCode texts are concatenated, which lets one instruction span several runs; after
        /// it, each run's text is escaped and wrapped in &lt;i&gt;/&lt;b&gt; on its own to form the
        /// display HTML. The first End stops the scan. Null is returned unless the instruction
        /// contains 'HYPERLINK' in that exact case and holds a quoted target.
        /// </summary>
        private FieldInfo ParseComplexField(List<OpenXmlElement> elements, int startIndex)
        {
            // Look for field elements: Begin > FieldCode > Separator > Result > End
            string fieldInstruction = "";
            var resultBuilder = new StringBuilder();
            bool foundSeparator = false;
            int endIndex = startIndex;
            
            for (int i = startIndex + 1; i < elements.Count; i++)
            {
                if (elements[i] is Run run)
                {
                    var fieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    if (fieldChar != null)
                    {
                        if (fieldChar.FieldCharType == FieldCharValues.Separate)
                        {
                            foundSeparator = true;
                            continue;
                        }
                        else if (fieldChar.FieldCharType == FieldCharValues.End)
                        {
                            endIndex = i;
                            break;
                        }
                    }
                    
                    // Collect field code or result content
                    var fieldCode = run.Elements<FieldCode>().FirstOrDefault();
                    if (fieldCode != null && !foundSeparator)
                    {
                        fieldInstruction += fieldCode.Text;
                    }
                    else if (foundSeparator)
                    {
                        // Collect result content
                        var runText = run.InnerText;
                        if (!string.IsNullOrEmpty(runText))
                        {
                            var runProperties = run.RunProperties;
                            bool isBold = runProperties?.Bold != null;
                            bool isItalic = runProperties?.Italic != null;
                            
                            var formattedText = EncodeText(runText);
                            if (isItalic)
                                formattedText = $"<i>{formattedText}</i>";
                            if (isBold)
                                formattedText = $"<b>{formattedText}</b>";
                                
                            resultBuilder.Append(formattedText);
                        }
                    }
                }
            }
            
            // Check if this is a HYPERLINK field
            if (fieldInstruction.Contains("HYPERLINK"))
            {
                var hyperlinkUrl = ParseHyperlinkInstruction(fieldInstruction);
                if (hyperlinkUrl != null)
                {
                    return new FieldInfo
                    {
                        IsHyperlink = true,
                        Url = hyperlinkUrl,
                        DisplayText = resultBuilder.ToString().Trim(),
                        EndIndex = endIndex
                    };
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Returns the first double-quoted string after the keyword, matched case-insensitively,
        /// and ignores any switches after it: HYPERLINK "page.html" \o "tip" gives page.html, while
        /// an unquoted target gives null.
        /// </summary>
        private string ParseHyperlinkInstruction(string instruction)
        {
            // Parse HYPERLINK "URL" instruction
            var match = Regex.Match(instruction, @"HYPERLINK\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            return null;
        }
        
        /// <summary>
        /// Concatenates the text of runs from startIndex up to the first run holding any field
        /// char; non-Run children are skipped rather than treated as a stop, and run texts
        /// containing 'HYPERLINK' are left out. Returns the trimmed text, or null when nothing was
        /// collected.
        /// </summary>
        private string GetFieldDisplayText(List<OpenXmlElement> elements, int startIndex)
        {
            var displayBuilder = new StringBuilder();
            
            // Collect text until we hit another field char (End, Begin, etc.)
            for (int i = startIndex; i < elements.Count; i++)
            {
                if (elements[i] is Run run)
                {
                    // Stop if we hit another field char
                    var fieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    if (fieldChar != null)
                    {
                        break;
                    }
                    
                    var runText = run.InnerText;
                    if (!string.IsNullOrEmpty(runText) && !runText.Contains("HYPERLINK"))
                    {
                        displayBuilder.Append(runText);
                    }
                }
            }
            
            return displayBuilder.Length > 0 ? displayBuilder.ToString().Trim() : null;
        }

        /// <summary>
        /// Always emits an unordered list with one &lt;li&gt; per item. Only leading '•', '·', '-'
        /// and '*' are stripped from the HTML string, so a numbered item keeps its number and
        /// bullets such as '○' remain.
        /// </summary>
        private string ConvertToHtmlList(List<string> listItems)
        {
            var listBuilder = new StringBuilder();
            
            listBuilder.AppendLine("<ul>");
            
            foreach (var item in listItems)
            {
                // Remove any bullet characters from the beginning
                var cleanItem = item;
                if (!string.IsNullOrEmpty(cleanItem))
                {
                    cleanItem = cleanItem.TrimStart('•', '·', '-', '*').Trim();
                }
                
                listBuilder.AppendLine($"<li>{cleanItem}</li>");
            }
            
            listBuilder.AppendLine("</ul>");
            
            return listBuilder.ToString().Trim();
        }

        /// <summary>
        /// Produces one string array per row and one string per cell, so rows can differ in length
        /// when cells are merged or missing. Only a cell's direct paragraphs are read, so a nested
        /// table's text is not included. Non-blank paragraph fragments in a cell are joined by
        /// single spaces, and an empty cell becomes "".
        /// </summary>
        private string[][] ExtractTableRows(Table table)
        {
            var rows = new List<string[]>();
            
            foreach (var row in table.Elements<TableRow>())
            {
                var cells = new List<string>();
                
                foreach (var cell in row.Elements<TableCell>())
                {
                    var cellText = new StringBuilder();
                    
                    foreach (var paragraph in cell.Elements<Paragraph>())
                    {
                        var formattedParagraphText = ExtractFormattedText(paragraph);
                        if (!string.IsNullOrWhiteSpace(formattedParagraphText))
                        {
                            if (cellText.Length > 0)
                                cellText.Append(" ");
                            cellText.Append(formattedParagraphText);
                        }
                    }
                    
                    cells.Add(cellText.ToString().Trim());
                }
                
                rows.Add(cells.ToArray());
            }
            
            return rows.ToArray();
        }
    }
    
    /// <summary>
    /// Intermediate block built by ExtractStructuredContentFromDocx; which property is set depends
    /// on Type: Html for paragraph and list blocks, Rows for tables, Lines for spacing.
    /// </summary>
    public class DocxContentBlock
    {
        public DocxContentType Type { get; set; }
        public string Html { get; set; }
        public int Lines { get; set; }
        public string[][] Rows { get; set; }
    }
}
