/*
 * Turns a file's bytes into text, choosing a reader from the lower-cased file extension and MIME
 * type in ExtractTextAsync. Text, JSON, CSV, markdown, code and XML are decoded as UTF-8; PPTX
 * slides are unzipped and stripped of tags; XLSX goes to XlsxTextExtractor; DOCX becomes an
 * indented JSON list of typed blocks. The DOCX path walks the body's top-level paragraphs and
 * tables once, holding pending paragraphs, list items and empty-paragraph counts in local state
 * and flushing them as paragraph, list, spacing and table blocks in document order. Each paragraph
 * is rendered to a small HTML fragment by ExtractFormattedText, which merges runs by bold and
 * italic, resolves relationship hyperlinks and HYPERLINK field codes, and sends text through
 * EncodeHtml and link targets through EncodeLinkTarget. Empty input, PDF, unmatched types and
 * failures all yield null, and failures and unmatched types are logged through the injected trace
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ixrovik;
using System.Net;
using Newtonsoft.Json;
using Ixrovik.Models;

namespace Ixrovik.Services
{
    /// <summary>
    /// Service for extracting text content from various document types
    /// </summary>
    public class DocumentTextExtractor : IDocumentTextExtractor
    {
        /// <summary>
        /// The only field; every catch block and the unmatched-type branch write to it, and no
        /// other state lives on the instance.
        /// </summary>
        private readonly ITraceLog _traceLog;

        public DocumentTextExtractor(ITraceLog traceLog)
        {
            // Rejecting a null log here is what lets every later _traceLog call run without its
            // own null check.
            _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
        }

        /// <summary>
        /// Extracts text content from various document formats
        /// </summary>
        /// <param name="fileContent">The file content as byte array</param>
        /// <param name="contentType">The content type/MIME type</param>
        /// <param name="fileName">The original file name</param>
        /// <returns>Extracted text content</returns>
        public async Task<string> ExtractTextAsync(byte[] fileContent, string contentType, string fileName)
        {
            // Null or zero-length input returns null before any type test, the same value used for
            // PDF, unmatched types and failures, so callers cannot tell these cases apart.
            if (fileContent == null || fileContent.Length == 0)
                return null;

            try
            {
                // A null file name becomes "", for which GetExtension returns "", so the MIME type
                // alone must then pick the branch; lowercasing lets "Report.DOCX" match ".docx".
                var fileExtension = Path.GetExtension(fileName ?? "").ToLowerInvariant();
                // The MIME tests below use Contains, so a value such as "application/json;
                // charset=utf-8" still matches its branch; a null content type becomes "" and
                // matches none.
                var mimeType = contentType?.ToLowerInvariant() ?? "";

                // Text files (txt, csv, md, etc.)
                if (IsTextFile(fileExtension, mimeType))
                {
                    // Any MIME type containing "text/" stops here first, so "text/csv",
                    // "text/markdown" and "text/xml" are handled by this branch rather than their
                    // own; all of them use the same UTF-8 decoder.
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // JSON files
                if (fileExtension == ".json" || mimeType.Contains("json"))
                {
                    // "application/json" contains no "text/", so JSON identified only by its MIME
                    // type reaches this branch instead of the one above.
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
                    return null;
                }

                // XLSX files
                if (fileExtension == ".xlsx" || mimeType.Contains("spreadsheetml") || mimeType.Contains("xlsx"))
                {
                    // Office MIME types such as
                    // "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" contain
                    // "xml" inside "openxmlformats", so the XLSX, PPTX and DOCX tests must stay
                    // ahead of the generic XML branch or the zip bytes would be decoded as text.
                    return await ExtractTextFromXlsxAsync(fileContent);
                }

                // PPTX files
                if (fileExtension == ".pptx" || mimeType.Contains("presentationml") || mimeType.Contains("pptx"))
                {
                    return await ExtractTextFromPptxAsync(fileContent);
                }

                // DOCX files
                if (fileExtension == ".docx" || mimeType.Contains("wordprocessingml") || mimeType.Contains("docx"))
                {
                    // Unlike the other readers, the DOCX result is a JSON string of content
                    // blocks, not plain text, and it is produced synchronously.
                    return ExtractTextFromDocx(fileContent);
                }

                // XML files (basic text extraction)
                if (fileExtension == ".xml" || mimeType.Contains("xml"))
                {
                    // Also matches types such as "image/svg+xml"; the markup is returned as is,
                    // with no tag stripping as done for PPTX slides.
                    return await ExtractTextFromPlainTextAsync(fileContent);
                }

                // Reached only when no extension or MIME test matched; the warning records both
                // inputs so unhandled types can be spotted in the log.
                _traceLog.Warn<DocumentTextExtractor>($"Unsupported file type for text extraction: {fileName} (ContentType: {contentType})");
                return null;
            }
            catch (Exception ex)
            {
                // Most readers catch and log their own errors and return null, so this outer catch
                // mainly covers failures in the plain-text path and in the dispatch itself.
                _traceLog.Error<DocumentTextExtractor>($"Error extracting text from document {fileName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Check if the file is a text file
        /// </summary>
        private bool IsTextFile(string fileExtension, string mimeType)
        {
            // Any MIME type containing "text/" passes, e.g. "text/html" or "text/csv"; by
            // extension only ".txt" qualifies here, the other text extensions being tested in
            // later branches.
            return fileExtension == ".txt" || 
                   mimeType.Contains("text/plain") || 
                   mimeType.Contains("text/");
        }

        /// <summary>
        /// Check if the file is a code file
        /// </summary>
        private bool IsCodeFile(string fileExtension)
        {
            // Compared for exact equality with the already lower-cased extension, so "Program.CS"
            // matches through ".cs"; the array is rebuilt on every call.
            var codeExtensions = new[]
            {
                ".cs", ".js", ".ts", ".tsx", ".jsx", ".py", ".java", ".cpp", ".c", ".h", ".hpp",
                ".cshtml", ".razor", ".vb", ".php", ".rb", ".go", ".rs", ".swift", ".kt", ".scala",
                ".sql", ".sh", ".ps1", ".bat", ".yaml", ".yml"
            };

            return Array.Exists(codeExtensions, ext => fileExtension == ext);
        }

        /// <summary>
        /// Extract text from plain text files
        /// </summary>
        private Task<string> ExtractTextFromPlainTextAsync(byte[] fileContent)
        {
            try
            {
                // Try UTF-8 first, then fallback to the system default encoding
                var utf8Text = Encoding.UTF8.GetString(fileContent);
                // Encoding.UTF8 substitutes U+FFFD for malformed byte sequences instead of
                // throwing, and GetString keeps a leading byte order mark as a U+FEFF character at
                // the start of the result.
                return Task.FromResult(utf8Text);
            }
            catch
            {
                var defaultText = Encoding.Default.GetString(fileContent);
                return Task.FromResult(defaultText);
            }
        }

        /// <summary>
        /// Extract text from PDF files using the PdfParser
        /// </summary>
        private Task<string> ExtractTextFromPdfAsync(byte[] fileContent)
        {
            try
            {
                if (fileContent == null || fileContent.Length == 0)
                    return Task.FromResult<string>(null);

                var parser = new Utils.PdfParser(fileContent);
                var text = parser.ExtractPreferredText();
                
                return Task.FromResult(text);
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from PDF", ex);
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Extract text from XLSX files using native OpenXml API
        /// </summary>
        private Task<string> ExtractTextFromXlsxAsync(byte[] fileContent)
        {
            try
            {
                // The result of XlsxTextExtractor is passed on unchanged; any exception it throws
                // is logged and turned into null, and the Task is already completed when returned.
                return Task.FromResult(XlsxTextExtractor.Extract(fileContent));
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from XLSX", ex);
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Extract text from PowerPoint files (PPTX)
        /// </summary>
        private async Task<string> ExtractTextFromPptxAsync(byte[] fileContent)
        {
            try
            {
                // Bytes that are not a zip archive make the ZipArchive constructor throw
                // InvalidDataException, which the catch below turns into null.
                using (var stream = new MemoryStream(fileContent))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // Takes every entry under "ppt/slides/" whose name ends in ".xml";
                    // relationship files end in ".rels" and are left out, and slides are read in
                    // archive entry order, not by slide number.
                    var slideEntries = archive.Entries
                        .Where(e => e.FullName.StartsWith("ppt/slides/") && e.Name.EndsWith(".xml"))
                        .ToList();

                    var textBuilder = new StringBuilder();

                    foreach (var slideEntry in slideEntries)
                    {
                        using (var slideStream = slideEntry.Open())
                        using (var reader = new StreamReader(slideStream))
                        {
                            // StreamReader defaults to UTF-8 and honours a byte order mark, which
                            // matches how slide XML parts are normally stored.
                            var slideXml = await reader.ReadToEndAsync();
                            var slideText = ExtractTextFromXml(slideXml);
                            // Slides that reduce to no text are skipped so the output carries no
                            // blank lines for them; each kept slide becomes exactly one line.
                            if (!string.IsNullOrEmpty(slideText))
                            {
                                textBuilder.AppendLine(slideText);
                            }
                        }
                    }

                    // When no slide yields text the result is an empty string, not null, and
                    // ExtractTextAsync returns it unchanged.
                    return textBuilder.ToString();
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from PPTX", ex);
                return null;
            }
        }

        /// <summary>
        /// Extract text from XML content by removing XML tags
        /// </summary>
        private string ExtractTextFromXml(string xmlContent)
        {
            // Simple XML tag removal
            var text = Regex.Replace(xmlContent, @"<[^>]+>", " ");
            // Decoding runs after tag removal, so encoded "&lt;" in slide text stays as a literal
            // "<" instead of being stripped as a tag.
            text = WebUtility.HtmlDecode(text);
            // Clean up whitespace
            text = Regex.Replace(text, @"\s+", " ").Trim();
            // Each tag becomes a space, so "<a:t>Hello</a:t><a:t>World</a:t>" gives " Hello  World
            // " and then "Hello World"; a word split across runs, such as "Hel" and "lo", comes
            // out as "Hel lo".
            return text;
        }

        /// <summary>
        /// Extract text from DOCX files with structured content (links, lists, tables, formatting)
        /// </summary>
        private string ExtractTextFromDocx(byte[] fileContent)
        {
            try
            {
                // This call logs and swallows its own failures and returns whatever blocks it had
                // built, so a damaged DOCX usually yields JSON with an empty or partial list
                // rather than null.
                var contentBlocks = ExtractStructuredContentFromDocx(fileContent);
                // Converts the internal enum blocks into the model's string-typed blocks; each
                // type copies only its own payload: Html for paragraphs and lists, Rows for
                // tables, Lines for spacing.
                var modelBlocks = contentBlocks.Select(block =>
                {
                    switch (block.Type)
                    {
                        case DocxContentType.Paragraph:
                            return new Models.DocxContentBlock
                            {
                                Type = "paragraph",
                                Html = block.Html
                            };
                        case DocxContentType.List:
                            return new Models.DocxContentBlock
                            {
                                Type = "list",
                                Html = block.Html
                            };
                        case DocxContentType.Table:
                            return new Models.DocxContentBlock
                            {
                                Type = "table",
                                Rows = block.Rows
                            };
                        case DocxContentType.Spacing:
                            return new Models.DocxContentBlock
                            {
                                Type = "spacing",
                                Lines = block.Lines
                            };
                        // Covers any enum value not listed above, keeping its Html under the type
                        // "unknown" so the block is not lost.
                        default:
                            return new Models.DocxContentBlock
                            {
                                Type = "unknown",
                                Html = block.Html
                            };
                    }
                }).ToList();

                var result = new Models.DocxContentResult
                {
                    Content = modelBlocks
                };

                // Indented formatting is only for readability; the catch below covers failures in
                // the block mapping and in serialization.
                return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                _traceLog.Error<DocumentTextExtractor>("Error extracting text from DOCX", ex);
                return null;
            }
        }

        /// <summary>
        /// Extract structured content from DOCX including links, lists, tables, and spacing
        /// </summary>
        public List<DocxContentBlock> ExtractStructuredContentFromDocx(byte[] fileContent)
        {
            // Created before the try so that blocks added before an exception are still returned
            // by the catch path.
            var content = new List<DocxContentBlock>();

            try
            {
                // The second argument opens the package read-only, and both stream and document
                // are disposed when the walk ends or throws.
                using (var stream = new MemoryStream(fileContent))
                using (var wordDocument = WordprocessingDocument.Open(stream, false))
                {
                    var body = wordDocument.MainDocumentPart?.Document?.Body;
                    // A package with no main document part or body returns an empty list instead
                    // of throwing.
                    if (body == null) return content;

                    // Pending state shared by the two flush actions: list items not yet emitted,
                    // plain paragraphs not yet emitted, whether a list is open, and how many empty
                    // paragraphs have been skipped in a row.
                    var listItems = new List<string>();
                    var paragraphGroup = new List<string>();
                    bool inList = false;
                    int emptyParagraphCount = 0;

                    // Helper action to flush the current paragraphGroup to content
                    Action flushParagraphGroup = () =>
                    {
                        // Nothing is emitted for an empty group, so calling this repeatedly, as
                        // the table and end-of-body paths do, is harmless.
                        if (paragraphGroup.Any())
                        {
                            // Each paragraph is added separately to allow for spacing
                            foreach (var p in paragraphGroup)
                            {
                                // Paragraphs are not merged: three consecutive paragraphs give
                                // three separate Paragraph blocks.
                                content.Add(new DocxContentBlock
                                {
                                    Type = DocxContentType.Paragraph,
                                    Html = p
                                });
                            }
                            // Clearing here is what keeps a paragraph from being emitted twice
                            // when a later flush runs.
                            paragraphGroup.Clear();
                        }
                    };

                    // Helper action to flush the current list to content
                    Action flushList = () =>
                    {
                        // All pending list items become one List block, so consecutive list
                        // paragraphs share a single <ul>.
                        if (inList && listItems.Any())
                        {
                            content.Add(new DocxContentBlock
                            {
                                Type = DocxContentType.List,
                                Html = ConvertToHtmlList(listItems)
                            });
                    // Clearing the items and closing the list lets the next list item start a new
                    // List block.
                    listItems.Clear();
                            inList = false;
                        }
                    };

                    // Only direct children of the body are read; elements other than Paragraph and
                    // Table, such as section properties or block content controls, are passed over
                    // with their text.
                    foreach (var element in body.Elements())
                {
                    if (element is Paragraph paragraph)
                    {
                            // Check if it's an empty paragraph (spacing)
                            if (string.IsNullOrWhiteSpace(paragraph.InnerText?.Trim() ?? ""))
                            {
                                // Whitespace-only paragraphs, including ones holding only a
                                // picture, are counted instead of emitted and later become one
                                // Spacing block.
                                emptyParagraphCount++;
                                continue;
                            }

                            // If we have accumulated empty paragraphs, add spacing block
                            if (emptyParagraphCount > 0)
                            {
                                // Flush any pending list or paragraph before adding spacing
                                flushList();
                                flushParagraphGroup();

                                content.Add(new DocxContentBlock
                                {
                                    Type = DocxContentType.Spacing,
                                    Lines = emptyParagraphCount
                                });
                                emptyParagraphCount = 0;
                            }

                            // Switching between list items and plain paragraphs flushes the other
                            // kind first, so "• a", "• b", "Text" gives one List with two items
                            // followed by one Paragraph.
                            if (IsListItem(paragraph))
                        {
                                // Flush accumulated paragraphGroup before adding list item to maintain order
                                flushParagraphGroup();

                            // Items are stored as formatted HTML; bullet characters are stripped
                            // later by ConvertToHtmlList.
                            var paraHtml = ExtractFormattedText(paragraph);
                            listItems.Add(paraHtml);
                            inList = true;
                        }
                        else
                        {
                                // Flush accumulated list items before adding paragraph to maintain order
                                flushList();

                            // A plain paragraph is buffered rather than added at once, so a
                            // following spacing, list or table flush places it ahead of that
                            // block.
                            var paraHtml = ExtractFormattedText(paragraph);
                                paragraphGroup.Add(paraHtml);
                            }
                        }
                        else if (element is Table table)
                        {
                            // Flush any pending spacing, list items, and paragraph group first
                            if (emptyParagraphCount > 0)
                            {
                                // Same spacing rule as for paragraphs: empty paragraphs before a
                                // table become a Spacing block placed before it.
                                flushList();
                                flushParagraphGroup();

                                content.Add(new DocxContentBlock
                                {
                                    Type = DocxContentType.Spacing,
                                    Lines = emptyParagraphCount
                                });
                                emptyParagraphCount = 0;
                            }

                            // Runs even after the spacing branch; the flushes do nothing when
                            // already empty, and they keep pending text ahead of the table.
                            flushList();
                            flushParagraphGroup();

                            // Extract table content using new format
                            var tableRows = ExtractTableRows(table);
                            // A table is emitted immediately; nothing is buffered for it.
                            content.Add(new DocxContentBlock
                            {
                                Type = DocxContentType.Table,
                                Rows = tableRows
                            });
                        }
                    }

                    // Handle any trailing empty paragraphs
                    if (emptyParagraphCount > 0)
                    {
                        // Empty paragraphs at the end of the body still produce a Spacing block,
                        // after any pending list or paragraphs.
                        flushList();
                        flushParagraphGroup();

                        content.Add(new DocxContentBlock
                        {
                            Type = DocxContentType.Spacing,
                            Lines = emptyParagraphCount
                        });
                    }

                    // Add any remaining paragraphGroup
                    flushList();
                    // Emits whatever list or paragraphs remain when the body ends without trailing
                    // empty paragraphs.
                    flushParagraphGroup();
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the method does not throw to its callers, who receive the
                // partial list below.
                _traceLog.Error<DocumentTextExtractor>("Error extracting structured content from DOCX", ex);
            }

            // Never null: empty when the body is missing or the first element fails.
            return content;
        }

        /// <summary>
        /// Check if a paragraph is a list item
        /// </summary>
        private bool IsListItem(Paragraph paragraph)
        {
            // Check if paragraph has list formatting
            if (paragraph.ParagraphProperties?.NumberingProperties != null)
                return true;

            // Check for bullet characters or numbered patterns
            var text = paragraph.InnerText?.Trim() ?? "";
            // Falls back to text patterns on the trimmed text: leading bullet glyphs, or a regex
            // matching "1.", "12." or any single letter or digit followed by a period, such as "a.
            // Item".
            return !string.IsNullOrEmpty(text) && (
                text.StartsWith("•") || 
                text.StartsWith("·") || 
                text.StartsWith("-") || 
                text.StartsWith("*") ||
                text.StartsWith("○") ||
                text.StartsWith("■") ||
                text.StartsWith("□") ||
                text.StartsWith("►") ||
                text.StartsWith("▪") ||
                Regex.IsMatch(text, @"^\s*(\d+\.|\w\.)")
            );
        }


        /// <summary>
        /// Extract formatted text from paragraph preserving bold, italic, links, and field codes
        /// </summary>
        private string ExtractFormattedText(Paragraph paragraph)
        {
            // Builds an HTML fragment for one paragraph; the result feeds Paragraph and List
            // blocks and table cells.
            var html = new StringBuilder();
            
            // Get all elements including runs and field characters
            var elements = paragraph.Elements().ToList();
            
            // Walks the paragraph's direct children by index so that field sequences and merged
            // runs can move i forward past elements already consumed.
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                
                if (element is Run run)
                {
                    // Check for field code sequence (begin, instruction, separator, result, end)
                    var fieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    // Only the first FieldChar in a run is checked; a Begin starts a complex field
                    // whose parts span the following sibling runs.
                    if (fieldChar != null && fieldChar.FieldCharType == FieldCharValues.Begin)
                    {
                        // Try to parse complete field sequence
                        var fieldInfo = ParseComplexField(elements, i);
                        if (fieldInfo != null)
                        {
                            // The display text from ParseComplexField is already encoded and may
                            // contain <b>/<i>, so it is appended without further encoding.
                            var fieldHref = fieldInfo.IsHyperlink ? EncodeLinkTarget(fieldInfo.Url) : null;
                            if (fieldHref != null)
                            {
                                html.Append($"<a href=\"{fieldHref}\">{fieldInfo.DisplayText}</a>");
                            }
                            else
                            {
                                // When the target is refused by EncodeLinkTarget, only the display
                                // text is kept.
                                html.Append(fieldInfo.DisplayText);
                            }
                            // EndIndex points at the run holding the End char, and the loop's i++
                            // then resumes after it.
                            i = fieldInfo.EndIndex; // Skip to after field end
                            continue;
                        }
                    }
                    
                    // Check for field codes (HYPERLINK instructions) in separate run
                    var fieldCode = run.Elements<FieldCode>().FirstOrDefault();
                    // Handles a HYPERLINK instruction run that the complex-field parse above did
                    // not consume; the test is case-sensitive.
                    if (fieldCode != null && fieldCode.Text.Contains("HYPERLINK"))
                    {
                        // This is a hyperlink field - extract URL and look for display text
                        var url = ParseHyperlinkInstruction(fieldCode.Text);
                        if (url != null)
                        {
                            // Look for the display text in the next run (after separator)
                            var displayText = GetFieldDisplayText(elements, i + 1);
                            // When no display run is found the URL itself is shown as the link
                            // text, encoded.
                            var encodedDisplay = EncodeHtml(displayText ?? url);
                            var href = EncodeLinkTarget(url);
                            if (href != null)
                                html.Append($"<a href=\"{href}\">{encodedDisplay}</a>");
                            else
                                html.Append(encodedDisplay);
                            continue;
                        }
                    }
                    
                    var text = run.InnerText;
                    if (!string.IsNullOrEmpty(text))
                    {
                        var runProps = run.RunProperties;
                        // Formatting is judged only by whether a Bold or Italic element exists;
                        // its value attribute is not read.
                        bool isBold = runProps?.Bold != null;
                        bool isItalic = runProps?.Italic != null;
                        
                        // Collect consecutive runs with same formatting
                        var combinedText = new StringBuilder(text);
                        int j = i + 1;
                        
                        // Merges following runs while bold and italic match; runs with no text are
                        // stepped over, and a non-Run element ends the merge.
                        while (j < elements.Count && elements[j] is Run nextRun)
                        {
                            var nextText = nextRun.InnerText;
                            if (string.IsNullOrEmpty(nextText)) 
                            {
                                j++;
                                continue;
                            }
                            
                            var nextProps = nextRun.RunProperties;
                            bool nextIsBold = nextProps?.Bold != null;
                            bool nextIsItalic = nextProps?.Italic != null;
                            
                            // If formatting differs, stop combining
                            if (isBold != nextIsBold || isItalic != nextIsItalic)
                                break;
                            
                            combinedText.Append(nextText);
                            j++;
                        }
                        
                        // Two bold runs "Hello " and "world" become "<b>Hello world</b>"; with
                        // both flags the nesting is "<b><i>…</i></b>".
                        var finalText = EncodeHtml(combinedText.ToString());
                        if (isItalic)
                            finalText = $"<i>{finalText}</i>";
                        if (isBold)
                            finalText = $"<b>{finalText}</b>";
                        
                        html.Append(finalText);
                        // Sets i to the last merged run so the loop's i++ lands on the first run
                        // not merged.
                        i = j - 1; // Skip the runs we've combined
                    }
                }
                else if (element is Hyperlink hyperlink)
                {
                    // Any formatting inside the link is dropped because only its combined
                    // InnerText is used.
                    var linkText = hyperlink.InnerText;
                    if (!string.IsNullOrEmpty(linkText))
                    {
                        // Try to resolve the hyperlink URL from the document's hyperlink relationships
                        string url = null;
                        if (hyperlink.Id != null)
                        {
                            try
                            {
                                // The r:id is looked up in the main part's hyperlink
                                // relationships; any failure, including a paragraph not under a
                                // Document, leaves url null and the plain text is used.
                                var hyperlinkRel = paragraph.Ancestors<Document>().First().MainDocumentPart
                                    .HyperlinkRelationships.FirstOrDefault(r => r.Id == hyperlink.Id.Value);
                                url = hyperlinkRel?.Uri?.ToString();
                            }
                            catch
                            {
                                // If we can't resolve the URL, just use the text
                            }
                        }
                        
                        // Anchor links carry no relationship id, so url stays null and only the
                        // encoded text is written.
                        var linkHref = EncodeLinkTarget(url);
                        if (linkHref != null)
                        {
                            html.Append($"<a href=\"{linkHref}\">{EncodeHtml(linkText)}</a>");
                        }
                        else
                        {
                            // Fallback: just append the link text without the broken <a> tag
                            html.Append(EncodeHtml(linkText));
                        }
                    }
                }
            }
            
            // With nothing rendered, falls back to the whole paragraph's text, which also covers
            // text held only in children the loop passes over; otherwise the HTML is trimmed.
            return html.Length == 0 ? EncodeHtml(paragraph.InnerText?.Trim() ?? "") : html.ToString().Trim();
        }

        private static string EncodeHtml(string value)
        {
            // "&" is replaced first so the entities added after it are not encoded again: a<b &
            // "c" becomes a&lt;b &amp; &quot;c&quot;. Null stays null.
            return value?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        private static string EncodeLinkTarget(string url)
        {
            // Null, empty or whitespace targets return null, which every caller reads as "emit
            // plain text, no <a>".
            if (string.IsNullOrWhiteSpace(url))
                return null;

            // Whitespace and control characters are removed only for the scheme test, so
            // "java\nscript:x" is seen as "javascript:x" and refused.
            var compact = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
            if (compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase) ||
                compact.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return null;

            // The original URL, not the compacted one, is returned, HTML-encoded for use inside a
            // double-quoted href.
            return EncodeHtml(url);
        }
        
        /// <summary>
        /// Parse complex field sequence (begin, instruction, separator, result, end)
        /// </summary>
        private FieldInfo ParseComplexField(List<OpenXmlElement> elements, int startIndex)
        {
            string instruction = "";
            var displayText = new StringBuilder();
            bool inResult = false;
            // Stays at startIndex when no End char is found among the remaining siblings.
            int endIndex = startIndex;
            
            // Look through elements starting from the begin field char
            for (int i = startIndex + 1; i < elements.Count; i++)
            {
                // Elements that are not runs, such as bookmarks, are passed over without ending
                // the scan.
                if (elements[i] is Run run)
                {
                    var fieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    if (fieldChar != null)
                    {
                        // The Separate char marks the switch from instruction runs to result
                        // (display) runs.
                        if (fieldChar.FieldCharType == FieldCharValues.Separate)
                        {
                            inResult = true;
                            continue;
                        }
                        else if (fieldChar.FieldCharType == FieldCharValues.End)
                        {
                            // Stops at the first End char; its index tells the caller where to
                            // resume.
                            endIndex = i;
                            break;
                        }
                    }
                    
                    // Check for field instruction
                    var fieldCode = run.Elements<FieldCode>().FirstOrDefault();
                    // FieldCode text counts as instruction only before the separator; after it,
                    // runs are treated as display text.
                    if (fieldCode != null && !inResult)
                    {
                        instruction += fieldCode.Text;
                    }
                    // Collect display text (result section)
                    else if (inResult)
                    {
                        var text = run.InnerText;
                        if (!string.IsNullOrEmpty(text))
                        {
                            var runProps = run.RunProperties;
                            bool isBold = runProps?.Bold != null;
                            bool isItalic = runProps?.Italic != null;
                            
                            // Each result run is encoded and wrapped on its own, so two bold
                            // result runs give two adjacent <b> elements.
                            var finalText = EncodeHtml(text);
                            if (isItalic) finalText = $"<i>{finalText}</i>";
                            if (isBold) finalText = $"<b>{finalText}</b>";
                            
                            displayText.Append(finalText);
                        }
                    }
                }
            }
            
            // Parse the instruction to determine field type
            if (instruction.Contains("HYPERLINK"))
            {
                // Returns a FieldInfo only for a HYPERLINK instruction with a quoted URL; every
                // other field, or a HYPERLINK without one, gives null.
                var url = ParseHyperlinkInstruction(instruction);
                if (url != null)
                {
                    return new FieldInfo
                    {
                        IsHyperlink = true,
                        Url = url,
                        DisplayText = displayText.ToString().Trim(),
                        EndIndex = endIndex
                    };
                }
            }
            
            return null; // Not a recognized field type
        }
        
        /// <summary>
        /// Parse hyperlink field instruction to extract URL
        /// </summary>
        private string ParseHyperlinkInstruction(string instruction)
        {
            // Parse instruction like: HYPERLINK "http://example.com" 
            var match = Regex.Match(instruction, @"HYPERLINK\s+""([^""]+)""", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
        
        /// <summary>
        /// Extract display text that follows a field code (simplified approach)
        /// </summary>
        private string GetFieldDisplayText(List<OpenXmlElement> elements, int startIndex)
        {
            // Used only by the HYPERLINK instruction path in ExtractFormattedText, starting at the
            // element after the instruction run.
            var displayText = new StringBuilder();
            
            // Look for text after the field code, collecting until we hit a field character
            for (int i = startIndex; i < elements.Count; i++)
            {
                if (elements[i] is Run run)
                {
                    // Stop if we hit another field character
                    var nextFieldChar = run.Elements<FieldChar>().FirstOrDefault();
                    // Any run holding a field char ends the search, even the Separate char that
                    // precedes the display text.
                    if (nextFieldChar != null)
                        break;
                    
                    var text = run.InnerText;
                    // Runs whose text contains "HYPERLINK" are skipped so the instruction is not
                    // shown as link text.
                    if (!string.IsNullOrEmpty(text) && !text.Contains("HYPERLINK"))
                    {
                        displayText.Append(text);
                    }
                }
            }
            
            // Null rather than "" when nothing was found, so the caller's ?? fallback to the URL
            // applies.
            return displayText.Length > 0 ? displayText.ToString().Trim() : null;
        }

        /// <summary>
        /// Field information extracted from a complex field sequence
        /// </summary>
        private sealed class FieldInfo
        {
            /// <summary>
            /// Always true on instances returned by ParseComplexField, since only hyperlink fields
            /// produce one.
            /// </summary>
            public bool IsHyperlink { get; set; }
            public string Url { get; set; }
            /// <summary>
            /// Holds encoded HTML, possibly with &lt;b&gt;/&lt;i&gt;, ready to place inside an
            /// &lt;a&gt;.
            /// </summary>
            public string DisplayText { get; set; }
            /// <summary>
            /// Index into the paragraph's element list of the run holding the End char.
            /// </summary>
            public int EndIndex { get; set; }
        }

        /// <summary>
        /// Convert list items to HTML format
        /// </summary>
        private string ConvertToHtmlList(List<string> listItems)
        {
            var html = new StringBuilder();
            // Every list, numbered or bulleted in Word, becomes an unordered <ul> with one <li>
            // per line.
            html.AppendLine("<ul>");
            
            for (int i = 0; i < listItems.Count; i++)
            {
                var item = listItems[i];
                // Remove bullet characters but preserve other formatting
                if (!string.IsNullOrEmpty(item))
                {
                    // Strips only these four characters, and only when they begin the HTML, so "1.
                    // Intro", a "○" bullet or a bullet wrapped in <b> stays in the item.
                    item = item.TrimStart('•', '·', '-', '*');
                    item = item.Trim();
                }
                html.AppendLine($"<li>{item}</li>");
            }
            
            html.AppendLine("</ul>");
            // Trimming removes the newline AppendLine left after "</ul>".
            return html.ToString().Trim();
        }

        /// <summary>
        /// Extract table content as array of string arrays
        /// </summary>
        private string[][] ExtractTableRows(Table table)
        {
            var tableRows = new List<string[]>();
            
            // Only direct TableRow children are read, so each row becomes one string array in
            // document order.
            var tableRowElements = table.Elements<TableRow>();
            foreach (var row in tableRowElements)
            {
                var rowCells = new List<string>();
                
                // Each TableCell element is one entry, so rows with merged cells can hold fewer
                // entries than others.
                foreach (var cell in row.Elements<TableCell>())
                {
                    var cellText = new StringBuilder();
                    // Only the cell's direct paragraphs are read; text in a table nested inside
                    // the cell is not included.
                    var cellParagraphs = cell.Elements<Paragraph>();
                    foreach (var para in cellParagraphs)
                    {
                        // Cell paragraphs use the same HTML rendering as body paragraphs; blank
                        // ones are skipped and the rest are joined with single spaces.
                        var paraText = ExtractFormattedText(para);
                        if (!string.IsNullOrWhiteSpace(paraText))
                        {
                            if (cellText.Length > 0)
                                cellText.Append(" ");
                            cellText.Append(paraText);
                        }
                    }
                    // A cell with no text contributes "" so column positions within the row are
                    // kept.
                    rowCells.Add(cellText.ToString().Trim());
                }
                
                tableRows.Add(rowCells.ToArray());
            }
            
            return tableRows.ToArray();
        }
    }
}
