/*
 * Extracts text from raw PDF bytes, either as plain text or as Markdown, by running regular
 * expressions over the whole file rather than following a cross-reference table. ExtractContent
 * drives the work: ParseObjects indexes every "n g obj … endobj" body and, through ParseFonts,
 * builds font style flags and ToUnicode maps; ParseFontResourceMappings links resource names such
 * as F1 to base font names; GetPageContents collects decompressed content streams. The
 * content-stream walkers then decode string operands through DecodeCharacter. The Markdown path
 * turns positioned, styled text runs into headings, lists, tables and code fences, while the plain
 * path joins the text and cleans it. Either result may go through a fixed shift-by-3 letter
 * decoder, chosen by the caller or by readability scoring, which then restores word boundaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Ixrovik.Utils
{
    /// <summary>
    /// Robust PDF text extractor that handles Flate, ASCIIHex, ASCII85, LZW compression
    /// and properly maps glyphs using ToUnicode CMaps and font encodings
    /// </summary>
    public class PdfParser
    {
        /// <summary>
        /// Raw PDF bytes; never null after construction. Stream bodies are re-read from here
        /// because object bodies in _objects have already passed through lossy ASCII decoding.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Object bodies keyed "objNum genNum", e.g. "5 0", the same format ExtractReference
        /// returns. Matches are stored in file order, so when an object number appears twice the
        /// later body replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, PdfObject> _objects = new Dictionary<string, PdfObject>();
        /// <summary>
        /// Character code to Unicode code point, keyed by the slash-prefixed BaseFont value such as
        /// "/SansBold". ParseFontResourceMappings adds the same map under resource names such as
        /// "F1", which is how Tf names in content streams reach it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, int>> _toUnicodeMaps = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Encoding token per font, keyed by the slash-prefixed BaseFont value. DecodeCharacter
        /// looks it up by the name it is given, without resolving a resource name first.
        /// </summary>
        private readonly Dictionary<string, string> _fontEncodings = new Dictionary<string, string>();
        /// <summary>
        /// Style flags keyed by base font name and also by "F" plus the font object's number; both
        /// keys point to the same FontInfo instance.
        /// </summary>
        private readonly Dictionary<string, FontInfo> _fontInfos = new Dictionary<string, FontInfo>();
        /// <summary>
        /// Resource name (without slash, e.g. "F1") to the BaseFont value of the font object it
        /// references. When several pages reuse a name for different fonts, the last one parsed
        /// wins.
        /// </summary>
        private readonly Dictionary<string, string> _fontResourceToBaseFont = new Dictionary<string, string>();
        /// <summary>
        /// IsPdf requires these bytes at offset 0, so files with any bytes before the header are
        /// treated as non-PDF and yield empty text.
        /// </summary>
        private static readonly byte[] PdfSignature = { 0x25, 0x50, 0x44, 0x46, 0x2D }; // %PDF-

        /// <summary>
        /// Keeps the caller's array reference itself; later changes to that array are seen by this
        /// parser.
        /// </summary>
        public PdfParser(byte[] pdfData)
        {
            _data = pdfData ?? throw new ArgumentNullException(nameof(pdfData));
        }

        /// <summary>
        /// Reads the whole stream into memory once, so every later parse works on the byte array.
        /// </summary>
        public PdfParser(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            using (var ms = new MemoryStream())
            {
                // A seekable stream is rewound so a stream already partly read is still taken from
                // its start; a non-seekable one is read from wherever it currently is.
                if (stream.CanSeek)
                    stream.Position = 0;
                
                stream.CopyTo(ms);
                // The stream is not disposed here; only the temporary MemoryStream is.
                _data = ms.ToArray();
            }
        }

        /// <summary>
        /// Extracts plain text content from the PDF
        /// </summary>
        public string ExtractText(bool? decodeCaesar = null)
        {
            // decodeCaesar: null lets readability scoring decide whether to apply the shift-by-3
            // decoder, true always applies it, false never does.
            return ExtractContent(false, decodeCaesar);
        }

        /// <summary>
        /// Extracts content as Markdown with formatting (headings, lists, tables, code blocks)
        /// </summary>
        public string ExtractMarkdown(bool? decodeCaesar = null)
        {
            // Same pipeline as ExtractText but keeps runs with size, style and position so
            // structure can be rebuilt.
            return ExtractContent(true, decodeCaesar);
        }

        /// <summary>
        /// Extracts content with semantic preference: prefer readable Markdown structure, but
        /// fall back to raw text when markdown conversion drops too much content (e.g. tables/symbols).
        /// </summary>
        public string ExtractPreferredText(bool? decodeCaesar = null)
        {
            // Runs the full pipeline twice, Markdown first then plain text, and each run parses
            // all objects again.
            var markdown = ExtractMarkdown(decodeCaesar);
            var plainText = ExtractText(decodeCaesar);
            return ChoosePreferredText(markdown, plainText);
        }

        /// <summary>
        /// Preference order: Markdown if it passes IsAcceptableMarkdown, else non-blank plain text,
        /// else whatever Markdown exists. Example: Markdown rejected and plain text blank returns
        /// the Markdown if non-blank, otherwise an empty string.
        /// </summary>
        internal static string ChoosePreferredText(string markdown, string plainText)
        {
            if (IsAcceptableMarkdown(markdown, plainText))
            {
                return markdown;
            }

            if (!string.IsNullOrWhiteSpace(plainText))
            {
                return plainText;
            }

            // Also turns a null Markdown string into an empty one.
            return string.IsNullOrWhiteSpace(markdown) ? string.Empty : markdown;
        }

        /// <summary>
        /// Accepts Markdown only when it survives every check in turn: non-blank after stripping
        /// syntax, not much shorter than the plain text, not dominated by pipes or hashes, not
        /// clearly less readable, and still containing most key words of the plain text.
        /// </summary>
        internal static bool IsAcceptableMarkdown(string markdown, string plainText)
        {
            // Markdown symbols are stripped first so length and word checks compare content rather
            // than syntax.
            var normalizedMarkdown = NormalizeForComparisonForValidation(markdown, true);
            if (string.IsNullOrWhiteSpace(normalizedMarkdown))
            {
                return false;
            }

            var normalizedPlainText = NormalizeForComparisonForValidation(plainText, false);
            if (string.IsNullOrWhiteSpace(normalizedPlainText))
            {
                // With no plain text to compare against, any non-blank Markdown is accepted.
                return true;
            }

            // Example: plain text normalizes to 200 chars and Markdown to 110; 110 < 120 rejects
            // it. Below 80 plain chars the length test is skipped.
            if (normalizedPlainText.Length >= 80 && normalizedMarkdown.Length < normalizedPlainText.Length * 0.6)
            {
                return false;
            }

            // Raw Markdown is checked here because the normalized copy has already lost its pipes
            // and hashes.
            if (ContainsSuspiciousMarkdownArtifacts(markdown, normalizedMarkdown))
            {
                return false;
            }

            var plainTextScore = ScoreTextReadability(normalizedPlainText);
            var markdownScore = ScoreTextReadability(normalizedMarkdown);
            // Example: plain scores 20 and Markdown 14; 20 >= 19 rejects the Markdown. A lead of 4
            // or less is tolerated.
            if (plainTextScore >= markdownScore + 5)
            {
                return false;
            }

            return RetainsKeyTokens(normalizedMarkdown, normalizedPlainText);
        }

        /// <summary>
        /// Collapses every run of whitespace, including line breaks, to one space and trims; null
        /// or blank input yields an empty string.
        /// </summary>
        internal static string NormalizeForComparison(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            normalized = Regex.Replace(normalized, @"\s+", " ");
            return normalized.Trim();
        }

        /// <summary>
        /// With stripMarkdownSyntax the text also loses backticks, asterisks, underscores, quote
        /// marks, hashes, pipes and "N." list prefixes, each replaced by a space before whitespace
        /// is collapsed again.
        /// </summary>
        private static string NormalizeForComparisonForValidation(string text, bool stripMarkdownSyntax)
        {
            var normalized = NormalizeForComparison(text);
            if (string.IsNullOrEmpty(normalized) || !stripMarkdownSyntax)
            {
                return normalized;
            }

            normalized = Regex.Replace(normalized, @"[`*_>#|]+", " ");
            normalized = Regex.Replace(normalized, @"\b\d+\.\s*", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            return normalized.Trim();
        }

        /// <summary>
        /// Takes up to the first 20 distinct words of four or more letters or digits from the
        /// baseline, compared case-insensitively, and requires at least 70% of them, rounded up and
        /// never fewer than 2, to appear as substrings of the candidate. Example: 20 tokens need
        /// 14; 3 tokens need 3. A baseline with exactly one such token can never reach the minimum
        /// of 2.
        /// </summary>
        private static bool RetainsKeyTokens(string candidate, string baseline)
        {
            var tokens = Regex.Matches(baseline, @"\b[\p{L}\p{N}]{4,}\b")
                .Cast<Match>()
                .Select(match => match.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();

            if (tokens.Count == 0)
            {
                return true;
            }

            var retained = tokens.Count(token => candidate.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            var threshold = Math.Max(2, (int)Math.Ceiling(tokens.Count * 0.7));
            return retained >= threshold;
        }

        /// <summary>
        /// Counts come from the raw Markdown but the limit from the stripped length. Example:
        /// stripped length 80 flags more than 10 pipes or more than 4 hashes.
        /// </summary>
        private static bool ContainsSuspiciousMarkdownArtifacts(string markdown, string normalizedMarkdown)
        {
            if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(normalizedMarkdown))
            {
                return false;
            }

            var pipeCount = markdown.Count(c => c == '|');
            var hashCount = markdown.Count(c => c == '#');
            var length = Math.Max(1, normalizedMarkdown.Length);
            return pipeCount > length / 8 ||
                   hashCount > length / 20;
        }

        /// <summary>
        /// Both output modes share parsing; any exception in the structured path switches to
        /// FallbackTextExtraction with the same decoding option.
        /// </summary>
        private string ExtractContent(bool asMarkdown, bool? forceCaesarDecode = null)
        {
            // Inputs under 10 bytes cannot hold a header plus an object, so they yield empty text
            // without parsing.
            if (_data == null || _data.Length < 10)
                return string.Empty;

            if (!IsPdf())
                return string.Empty;

            try
            {
                // Order matters: ParseObjects fills _objects and the base-font CMaps that
                // ParseFontResourceMappings then copies onto resource names.
                ParseObjects();
                ParseFontResourceMappings();
                
                // Page streams come back already decompressed, in object-dictionary order rather
                // than page-tree order.
                var pageContents = GetPageContents();
                var extractedText = string.Empty;
                
                if (asMarkdown)
                {
                    // Runs from all pages go into one list, so the base font size, list indents
                    // and table detection are computed over the whole document.
                    var allRuns = new List<TextRun>();
                    
                    foreach (var content in pageContents)
                    {
                        var runs = ExtractFormattedTextFromContentStream(content);
                        allRuns.AddRange(runs);
                    }
                    
                    var rawMarkdown = ConvertToMarkdown(allRuns);
                    // The shift decoder runs on the finished Markdown, so it also sees the
                    // Markdown syntax characters.
                    extractedText = ApplyCaesarDecoding(rawMarkdown, forceCaesarDecode);
                }
                else
                {
                    var textBuilder = new StringBuilder();
                    
                    foreach (var content in pageContents)
                    {
                        var pageText = ExtractTextFromContentStream(content);
                        if (!string.IsNullOrWhiteSpace(pageText))
                        {
                            // Each page contributes at most one line; blank pages add nothing.
                            textBuilder.AppendLine(pageText);
                        }
                    }
                    
                    // Clean up and return
                    extractedText = CleanupExtractedText(textBuilder.ToString(), forceCaesarDecode);
                }
                
                return extractedText;
            }
            catch
            {
                // Fallback to basic extraction
                return FallbackTextExtraction(forceCaesarDecode);
            }
        }

        /// <summary>
        /// Compares the first five bytes exactly; the constructor already guarantees _data is not
        /// null.
        /// </summary>
        private bool IsPdf()
        {
            if (_data.Length < PdfSignature.Length) return false;
            
            for (int i = 0; i < PdfSignature.Length; i++)
            {
                if (_data[i] != PdfSignature[i]) return false;
            }
            
            return true;
        }

        /// <summary>
        /// Parses all PDF objects in the file
        /// </summary>
        private void ParseObjects()
        {
            // Encoding.ASCII turns every byte above 127 into '?', one char per byte, so char
            // positions equal byte offsets but binary stream bodies in Content are not faithful.
            string content = Encoding.ASCII.GetString(_data);
            // The lazy body capture with Singleline ends at the first "endobj" after each header,
            // and the header digits may sit anywhere in the file text.
            var objRegex = new Regex(@"(\d+)\s+(\d+)\s+obj\s*(.*?)\s*endobj", RegexOptions.Singleline);
            var matches = objRegex.Matches(content);

            foreach (Match match in matches)
            {
                var objNum = match.Groups[1].Value;
                var genNum = match.Groups[2].Value;
                var objContent = match.Groups[3].Value;
                // Same "num gen" key shape that ExtractReference and ExtractReferencesFromArray
                // produce, so lookups line up.
                var objKey = objNum + " " + genNum;
                
                // Plain indexer assignment, so a repeated key replaces the earlier entry instead
                // of throwing.
                _objects[objKey] = new PdfObject
                {
                    ObjectNumber = int.Parse(objNum),
                    GenerationNumber = int.Parse(genNum),
                    Content = objContent,
                    RawOffset = match.Index
                };
            }

            // Parse font objects
            ParseFonts();
        }

        /// <summary>
        /// Builds style flags, encodings and ToUnicode maps for every object whose body names a
        /// /Font type; it needs _objects complete because the CMap is usually a separate object.
        /// </summary>
        private void ParseFonts()
        {
            foreach (var obj in _objects.Values)
            {
                // Only the forms with one space or none after /Type are recognised.
                if (obj.Content.Contains("/Type /Font") || obj.Content.Contains("/Type/Font"))
                {
                    var baseFont = ExtractValue(obj.Content, "/BaseFont");
                    if (string.IsNullOrEmpty(baseFont))
                        baseFont = $"F{obj.ObjectNumber}";

                    // The resource name is derived from the object number, e.g. object 7 gives
                    // "F7"; it lines up with a content stream's Tf name only when the producer
                    // numbered them that way.
                    var fontResourceName = $"F{obj.ObjectNumber}";
                    
                    // Check for encoding
                    var encoding = ExtractValue(obj.Content, "/Encoding");
                    // ExtractValue keeps the leading slash, so the stored value looks like
                    // "/WinAnsiEncoding"; an indirect encoding yields just the object number
                    // digits.
                    if (!string.IsNullOrEmpty(encoding))
                    {
                        _fontEncodings[baseFont] = encoding;
                    }

                    // Extract font info for style detection
                    var fontInfo = new FontInfo
                    {
                        BaseFontName = baseFont,
                        IsBold = IsBoldFont(baseFont),
                        IsItalic = IsItalicFont(baseFont),
                        IsMonospace = IsMonospaceFont(baseFont)
                    };
                    // Both keys share one FontInfo instance, so GetFontInfo can resolve either
                    // form.
                    _fontInfos[baseFont] = fontInfo;
                    _fontInfos[fontResourceName] = fontInfo; // Also map by resource name

                    // Check for ToUnicode CMap
                    var toUnicodeRef = ExtractReference(obj.Content, "/ToUnicode");
                    // Only an indirect "n g R" ToUnicode entry is followed; the CMap stream is
                    // decompressed, read as ASCII text and stored only when it yields at least one
                    // mapping, so an empty map never hides the encoding fallbacks.
                    if (!string.IsNullOrEmpty(toUnicodeRef) && _objects.ContainsKey(toUnicodeRef))
                    {
                        var cmapObj = _objects[toUnicodeRef];
                        var cmapData = ExtractStreamData(cmapObj);
                        if (cmapData != null)
                        {
                            // CMap syntax is plain ASCII, so the lossy decoding does not matter
                            // here.
                            var cmap = ParseToUnicodeCMap(Encoding.ASCII.GetString(cmapData));
                            if (cmap.Count > 0)
                            {
                                _toUnicodeMaps[baseFont] = cmap;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Determines if a font name indicates bold styling
        /// </summary>
        private bool IsBoldFont(string fontName)
        {
            // Substring checks on the lowercased name, e.g. "/SansBold" or "/SerifHeavy" are bold.
            // Any name ending in "bd" also counts.
            if (string.IsNullOrEmpty(fontName)) return false;
            
            var lower = fontName.ToLowerInvariant();
            return lower.Contains("bold") || lower.Contains("-bd") || lower.Contains("_bd") ||
                   lower.EndsWith("bd") || lower.Contains("black") || lower.Contains("heavy") ||
                   lower.Contains("semibold") || lower.Contains("demibold");
        }

        /// <summary>
        /// Determines if a font name indicates italic/oblique styling
        /// </summary>
        private bool IsItalicFont(string fontName)
        {
            // "-it", "_it" and a trailing "it" catch abbreviated styles such as "/Serif-It", but
            // also any other name with those letters in those places.
            if (string.IsNullOrEmpty(fontName)) return false;
            
            var lower = fontName.ToLowerInvariant();
            return lower.Contains("italic") || lower.Contains("oblique") || 
                   lower.Contains("-it") || lower.Contains("_it") || lower.EndsWith("it");
        }

        /// <summary>
        /// Determines if a font name indicates monospace/code styling
        /// </summary>
        private bool IsMonospaceFont(string fontName)
        {
            // Any name containing one of the listed fragments counts, e.g. "/SansMono" or
            // "/CodeFont"; monospace runs become inline code or fenced blocks in Markdown.
            if (string.IsNullOrEmpty(fontName)) return false;
            
            var lower = fontName.ToLowerInvariant();
            return lower.Contains("mono") || lower.Contains("courier") || lower.Contains("consolas") ||
                   lower.Contains("menlo") || lower.Contains("fixed") ||
                   lower.Contains("code");
        }

        /// <summary>
        /// For every object with a /Resources entry, finds its /Font dictionary, whether indirect
        /// or inline, and maps each "/Name n g R" entry to that font's BaseFont. It also copies the
        /// base font's ToUnicode map under the resource name so DecodeCharacter finds it directly.
        /// </summary>
        private void ParseFontResourceMappings()
        {
            // Look for Resources dictionaries that map font resource names to object references
            foreach (var obj in _objects.Values)
            {
                string resourcesContent = null;
                
                // Check direct Resources dictionary
                if (obj.Content.Contains("/Resources"))
                {
                    // An indirect Resources dictionary is taken whole from its object; otherwise
                    // an inline "<< … >>" is looked for.
                    var resRef = ExtractReference(obj.Content, "/Resources");
                    if (!string.IsNullOrEmpty(resRef) && _objects.ContainsKey(resRef))
                    {
                        resourcesContent = _objects[resRef].Content;
                    }
                    else
                    {
                        // Inline Resources dictionary
                        var resMatch = Regex.Match(obj.Content, @"/Resources\s*<<(.*?)>>", RegexOptions.Singleline);
                        // The lazy capture stops at the first ">>". For "/Resources << /Font <<
                        // /F1 5 0 R >> >>" it captures " /Font << /F1 5 0 R " and the ">>"
                        // appended below restores the close the font regex needs.
                        if (resMatch.Success)
                        {
                            // Wrapping in "<<"/">>" lets the /Font pattern see a closing marker
                            // even when the inner one was consumed.
                            resourcesContent = "<<" + resMatch.Groups[1].Value + ">>";
                        }
                    }
                }
                
                if (string.IsNullOrEmpty(resourcesContent)) continue;
                
                // Look for /Font dictionary in Resources
                var fontDictMatch = Regex.Match(resourcesContent, @"/Font\s*<<(.*?)>>", RegexOptions.Singleline);
                if (!fontDictMatch.Success)
                {
                    // Font dictionary might be a reference
                    var fontRef = ExtractReference(resourcesContent, "/Font");
                    if (!string.IsNullOrEmpty(fontRef) && _objects.ContainsKey(fontRef))
                    {
                        // An indirect font dictionary contributes its first "<< … >>" body.
                        fontDictMatch = Regex.Match(_objects[fontRef].Content, @"<<(.*?)>>", RegexOptions.Singleline);
                    }
                }
                
                if (!fontDictMatch.Success) continue;
                
                var fontDictContent = fontDictMatch.Groups[1].Value;
                
                // Parse font entries like /F1 5 0 R
                var fontEntryRegex = new Regex(@"/(\w+)\s+(\d+)\s+(\d+)\s+R");
                // Each match yields name, object number and generation, e.g. "/F1 5 0 R" gives
                // "F1", "5", "0".
                var fontEntries = fontEntryRegex.Matches(fontDictContent);
                
                foreach (Match entry in fontEntries)
                {
                    var fontResourceName = entry.Groups[1].Value; // e.g., "F1"
                    var objNum = entry.Groups[2].Value;
                    var genNum = entry.Groups[3].Value;
                    var fontObjKey = objNum + " " + genNum;
                    
                    if (_objects.ContainsKey(fontObjKey))
                    {
                        var fontObj = _objects[fontObjKey];
                        var baseFont = ExtractValue(fontObj.Content, "/BaseFont");
                        if (!string.IsNullOrEmpty(baseFont))
                        {
                            // Only fonts whose object has a /BaseFont are mapped; a later
                            // Resources dictionary reusing the same name overwrites this entry.
                            _fontResourceToBaseFont[fontResourceName] = baseFont;
                            
                            // Also map ToUnicode if available on base font
                            if (_toUnicodeMaps.ContainsKey(baseFont) && !_toUnicodeMaps.ContainsKey(fontResourceName))
                            {
                                // Shares the same map object; a map already stored under the
                                // resource name is kept.
                                _toUnicodeMaps[fontResourceName] = _toUnicodeMaps[baseFont];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects decompressed content streams of every leaf page object; if none are found,
        /// falls back to any stream object containing text operators.
        /// </summary>
        private List<byte[]> GetPageContents()
        {
            var contents = new List<byte[]>();
            
            // Find page objects
            foreach (var obj in _objects.Values)
            {
                // "/Type /Page" is also a prefix of "/Type /Pages", so the /Kids test below is
                // what separates page tree nodes from leaf pages.
                if (obj.Content.Contains("/Type /Page") || obj.Content.Contains("/Type/Page"))
                {
                    // Skip if it's a Pages collection (Type /Pages)
                    if (obj.Content.Contains("/Kids"))
                    {
                        continue;
                    }
                    
                    // ExtractReference returns either "n g" or the raw bracketed array text, which
                    // is why the '[' prefix test follows.
                    var contentRef = ExtractReference(obj.Content, "/Contents");
                    if (!string.IsNullOrEmpty(contentRef))
                    {
                        // Handle array of content streams
                        if (contentRef.StartsWith("["))
                        {
                            var arrayContent = contentRef;
                            // Content arrays are read in written order, so a page's text keeps the
                            // stream order the producer intended.
                            var refs = ExtractReferencesFromArray(arrayContent);
                            foreach (var refKey in refs)
                            {
                                if (_objects.ContainsKey(refKey))
                                {
                                    var streamData = ExtractStreamData(_objects[refKey]);
                                    if (streamData != null)
                                    {
                                        contents.Add(streamData);
                                        TrackContentStream(streamData);
                                    }
                                }
                            }
                        }
                        else if (_objects.ContainsKey(contentRef))
                        {
                            var streamData = ExtractStreamData(_objects[contentRef]);
                            if (streamData != null)
                            {
                                contents.Add(streamData);
                                TrackContentStream(streamData);
                            }
                        }
                    }
                }
            }
            
            // If no page content found, try to find streams with text operators
            if (contents.Count == 0)
            {
                // The loose pre-filter ("stream" plus "BT" or "/Length") only narrows candidates;
                // ContainsTextOperators decides on the decompressed bytes.
                foreach (var obj in _objects.Values)
                {
                    if (obj.Content.Contains("stream") && (obj.Content.Contains("BT") || obj.Content.Contains("/Length")))
                    {
                        var streamData = ExtractStreamData(obj);
                        if (streamData != null && ContainsTextOperators(streamData))
                        {
                            contents.Add(streamData);
                            TrackContentStream(streamData);
                        }
                    }
                }
            }
            
            return contents;
        }

        /// <summary>
        /// Pure substring tests on the decoded bytes: needs BT and ET plus any of Tj, TJ, ' or ",
        /// so a stream merely containing those letters also passes.
        /// </summary>
        private bool ContainsTextOperators(byte[] data)
        {
            var str = Encoding.ASCII.GetString(data);
            return str.Contains("BT") && str.Contains("ET") && 
                   (str.Contains("Tj") || str.Contains("TJ") || str.Contains("'") || str.Contains("\""));
        }

        /// <summary>
        /// Extracts and decompresses stream data
        /// </summary>
        private byte[] ExtractStreamData(PdfObject obj)
        {
            // Prefers copying the stream body straight from _data, since Content has lost high
            // bytes, and only falls back to the string slice when the byte search fails. Returns
            // null when there is no stream or on any exception.
            try
            {
                string objContent = obj.Content;
                
                // Extract filters FIRST (before extracting stream data)
                var filters = ExtractFilters(objContent);
                
                // Find stream keyword
                var streamIndex = objContent.IndexOf("stream", StringComparison.Ordinal);
                // LastIndexOf so an "endstream" sequence inside the data does not cut the body
                // short in the string fallback.
                var endstreamIndex = objContent.LastIndexOf("endstream", StringComparison.Ordinal);
                
                if (streamIndex < 0 || endstreamIndex < 0 || endstreamIndex <= streamIndex)
                    return null;

                // Calculate actual positions
                streamIndex += 6; // "stream".Length
                // Skips the CR, LF or CRLF end-of-line that follows the "stream" keyword.
                if (streamIndex < objContent.Length && objContent[streamIndex] == '\r') streamIndex++;
                if (streamIndex < objContent.Length && objContent[streamIndex] == '\n') streamIndex++;
                
                // Use a more robust approach: find the actual stream in raw bytes
                // Calculate position in the full file by searching for the object
                var objStartIndex = FindObjectStart(obj.ObjectNumber, obj.GenerationNumber);
                // -1 means the "n g obj" header was not found in the raw bytes, which sends the
                // code to the string fallback.
                if (objStartIndex >= 0)
                {
                    // Find stream keyword in raw data
                    var rawStreamData = ExtractRawStreamFromBytes(objStartIndex, obj);
                    if (rawStreamData != null)
                    {
                        return DecompressStream(rawStreamData, objContent);
                    }
                }
                
                // Fallback: use string-based extraction with proper byte encoding
                var streamContent = objContent.Substring(streamIndex, endstreamIndex - streamIndex);
                // ISO-8859-1 below maps each char 0–255 to the byte of the same value, turning the
                // text back into one byte per character.
                streamContent = streamContent.TrimEnd();
                
                // Convert to bytes using ISO-8859-1 (preserves all bytes)
                var dataBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(streamContent);

                // Decompress if needed
                return DecompressStream(dataBytes, objContent);
            }
            catch
            {
                // Null tells callers to skip this stream rather than abort the page.
                return null;
            }
        }

        /// <summary>
        /// Linear scan for the first exact byte match of "n g obj", costing O(file length × pattern
        /// length) per call; returns -1 when absent.
        /// </summary>
        private int FindObjectStart(int objNum, int genNum)
        {
            var searchPattern = Encoding.ASCII.GetBytes($"{objNum} {genNum} obj");
            for (int i = 0; i <= _data.Length - searchPattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < searchPattern.Length && match; j++)
                {
                    if (_data[i + j] != searchPattern[j]) match = false;
                }
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Locates the stream body in _data after objStart: uses the declared /Length when it fits
        /// inside the file, otherwise ends at the first "endstream" with trailing CR/LF bytes
        /// removed. Returns null when no usable body is found.
        /// </summary>
        private byte[] ExtractRawStreamFromBytes(int objStart, PdfObject obj)
        {
            try
            {
                // Find "stream" keyword after object start
                var streamMarker = Encoding.ASCII.GetBytes("stream");
                int streamKeyword = -1;
                for (int i = objStart; i <= _data.Length - streamMarker.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < streamMarker.Length && match; j++)
                    {
                        if (_data[i + j] != streamMarker[j]) match = false;
                    }
                    if (match)
                    {
                        // Index just past the keyword, where the end-of-line marker starts.
                        streamKeyword = i + streamMarker.Length;
                        break;
                    }
                }
                
                if (streamKeyword < 0) return null;

                // Skip whitespace after "stream"
                int streamDataStart = streamKeyword;
                if (streamDataStart < _data.Length && _data[streamDataStart] == 0x0D) streamDataStart++;
                if (streamDataStart < _data.Length && _data[streamDataStart] == 0x0A) streamDataStart++;

                // Prefer the declared /Length when it fits inside the file
                int declaredLength = ExtractIntValue(obj.Content, "/Length");
                // ExtractIntValue resolves an indirect /Length to the referenced integer and
                // returns -1 when absent. Example: body at 500, /Length 120, file 1000 bytes
                // copies bytes 500–619.
                if (declaredLength > 0 && streamDataStart + declaredLength <= _data.Length)
                {
                    var lengthData = new byte[declaredLength];
                    Array.Copy(_data, streamDataStart, lengthData, 0, declaredLength);
                    return lengthData;
                }

                // Find "endstream"
                var endstreamMarker = Encoding.ASCII.GetBytes("endstream");
                int endstreamKeyword = -1;
                // Without a usable length, the body runs to the first "endstream" after its start.
                for (int i = streamDataStart; i <= _data.Length - endstreamMarker.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < endstreamMarker.Length && match; j++)
                    {
                        if (_data[i + j] != endstreamMarker[j]) match = false;
                    }
                    if (match)
                    {
                        endstreamKeyword = i;
                        break;
                    }
                }

                // An empty body, or no "endstream", gives null.
                if (endstreamKeyword <= streamDataStart) return null;

                // Extract raw bytes (excluding trailing whitespace before endstream)
                int rawEnd = endstreamKeyword;
                // Example: "…data\r\nendstream" stops before the \r\n, so the EOL before the
                // keyword is not treated as data.
                while (rawEnd > streamDataStart && (_data[rawEnd - 1] == 0x0D || _data[rawEnd - 1] == 0x0A))
                {
                    rawEnd--;
                }

                int rawLength = rawEnd - streamDataStart;

                var rawData = new byte[rawLength];
                Array.Copy(_data, streamDataStart, rawData, 0, rawLength);
                return rawData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies each filter named in the object's /Filter entry in listed order and returns the
        /// input unchanged when there are none, an unknown one, or a decoder throws.
        /// </summary>
        private byte[] DecompressStream(byte[] data, string objectContent)
        {
            if (data == null || data.Length == 0) return data;
            
            // Check for filters in the object content
            var filters = ExtractFilters(objectContent);
            
            if (filters.Count == 0)
            {
                // No filters, return as-is (might be uncompressed text)
                return data;
            }
            
            try
            {
                // Apply filters in the order they are listed
                var result = data;
                // Filters run in array order, so for "[/ASCII85Decode /FlateDecode]" the text
                // decoding happens before inflation.
                foreach (var filter in filters)
                {
                    switch (filter)
                    {
                        case "/FlateDecode":
                        case "/Fl":
                            result = DecompressFlateDecode(result);
                            break;
                        case "/ASCIIHexDecode":
                        case "/AHx":
                            result = DecodeASCIIHex(result);
                            break;
                        case "/ASCII85Decode":
                        case "/A85":
                            result = DecodeASCII85(result);
                            break;
                        case "/LZWDecode":
                        case "/LZW":
                            result = DecodeLZW(result);
                            break;
                        // An unrecognised filter, e.g. an image codec, ends the chain and returns
                        // what has been decoded so far.
                        default:
                            // Unknown filter, return data as-is
                            return result;
                    }
                }
                return result;
            }
            catch
            {
                // On any exception the whole chain is abandoned and the original undecoded bytes
                // are returned.
                return data; // Return original on failure
            }
        }

        private void TrackContentStream(byte[] streamData)
        {
        }

        /// <summary>
        /// An array form wins: "/Filter [/A85 /Fl]" gives ["/A85", "/Fl"]. Otherwise the first
        /// "/Filter /Name" gives one entry; with neither the list is empty. Names are restricted to
        /// letters and digits.
        /// </summary>
        private List<string> ExtractFilters(string objectContent)
        {
            var filters = new List<string>();
            
            if (string.IsNullOrEmpty(objectContent)) return filters;
            
            // Check for filter array: /Filter [/FlateDecode /ASCIIHexDecode]
            var arrayMatch = Regex.Match(objectContent, @"/Filter\s*\[(.*?)\]", RegexOptions.Singleline);
            // Only the first /Filter array in the body is read.
            if (arrayMatch.Success)
            {
                var filterList = arrayMatch.Groups[1].Value;
                var filterMatches = Regex.Matches(filterList, @"/([A-Za-z0-9]+)");
                foreach (Match m in filterMatches)
                {
                    filters.Add("/" + m.Groups[1].Value);
                }
                return filters;
            }
            
            // Check for single filter: /Filter /FlateDecode
            var singleMatch = Regex.Match(objectContent, @"/Filter\s*/([A-Za-z0-9]+)");
            if (singleMatch.Success)
            {
                filters.Add("/" + singleMatch.Groups[1].Value);
            }
            
            return filters;
        }

        /// <summary>
        /// Decompresses FlateDecode (zlib) compressed data
        /// </summary>
        private byte[] DecompressFlateDecode(byte[] data)
        {
            // Tries a zlib-wrapped payload first, then raw deflate from byte 0, and returns the
            // input unchanged if both fail.
            if (data == null || data.Length == 0) return data;

            // Spec-compliant zlib payloads include a 2-byte header (no preset dictionary)
            // followed by a 4-byte Adler-32 checksum. .NET's DeflateStream
            // rejects the header, so strip it before inflating.
            if (TryGetZlibPayloadOffset(data, out var payloadOffset))
            {
                // A null result means the header looked valid but inflation failed, so raw deflate
                // is still tried.
                var zlibResult = TryInflate(data, payloadOffset, data.Length - payloadOffset);
                if (zlibResult != null) return zlibResult;
            }

            // Some producers emit streams without the 2-byte zlib header. Try raw deflate before
            // giving up so we don't silently return empty text.
            var rawResult = TryInflate(data, 0, data.Length);
            // Returning the still-compressed bytes keeps later regex passes running, which then
            // simply find no text operators.
            return rawResult ?? data; // Return original data if decompression fails
        }

        /// <summary>
        /// Returns null for an empty or out-of-range slice or any inflation error, letting the
        /// caller try the next interpretation.
        /// </summary>
        private static byte[] TryInflate(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0 || offset < 0 || offset + count > data.Length) return null;

            try
            {
                using (var input = new MemoryStream(data, offset, count))
                using (var deflateStream = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    deflateStream.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recognises a zlib header and reports where the deflate data starts. Example: 0x78 0x9C
        /// has method 8 in the low nibble and 0x789C = 30876 = 31 × 996, so it is valid; FLG 0x9C
        /// has no 0x20 bit, so the offset is 2.
        /// </summary>
        private static bool TryGetZlibPayloadOffset(byte[] data, out int payloadOffset)
        {
            payloadOffset = 0;
            if (data == null || data.Length < 2) return false;

            var cmf = data[0];
            var flg = data[1];
            // Any other compression nibble means the data is not zlib-wrapped and is treated as
            // raw deflate.
            if ((cmf & 0x0F) != 8) return false; // compression method must be deflate
            if (((cmf << 8) + flg) % 31 != 0) return false; // FCHECK invariant per RFC 1950

            payloadOffset = 2;
            // With FDICT set, the payload starts at offset 6; fewer than 6 bytes cannot hold the
            // dictionary ID and the header is rejected.
            if ((flg & 0x20) != 0) // FDICT flag: 4-byte preset dictionary ID precedes payload
            {
                if (data.Length < 6)
                {
                    payloadOffset = 0;
                    return false;
                }
                payloadOffset += 4;
            }

            // False when the header leaves no payload bytes at all.
            return payloadOffset < data.Length;
        }

        /// <summary>
        /// Decodes ASCIIHex encoded data
        /// </summary>
        private byte[] DecodeASCIIHex(byte[] data)
        {
            // Removes spaces, LF and CR only, then the trailing '>' end marker. Convert.ToByte
            // throws on any other character, and DecompressStream catches that.
            var str = Encoding.ASCII.GetString(data).Replace(" ", "").Replace("\n", "").Replace("\r", "");
            if (str.EndsWith(">")) str = str.Substring(0, str.Length - 1); // Remove EOD marker
            
            // An odd final digit is padded with 0: "ABC" becomes bytes 0xAB and 0xC0.
            if (str.Length % 2 != 0) str += "0"; // Pad odd-length
            
            var result = new byte[str.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                // Every two hex chars give one byte, so output length is half the cleaned string.
                result[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);
            }
            return result;
        }

        /// <summary>
        /// Decodes ASCII85 encoded data
        /// </summary>
        private byte[] DecodeASCII85(byte[] data)
        {
            // Removes whitespace and the optional "<~"/"~>" delimiters, then decodes groups of
            // five characters into four bytes.
            var str = Encoding.ASCII.GetString(data).Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "");
            if (str.StartsWith("<~")) str = str.Substring(2);
            if (str.EndsWith("~>")) str = str.Substring(0, str.Length - 2);
            
            var result = new List<byte>();
            int i = 0;
            while (i < str.Length)
            {
                // 'z' stands for four zero bytes in one character.
                if (str[i] == 'z')
                {
                    result.AddRange(new byte[] { 0, 0, 0, 0 });
                    i++;
                    continue;
                }
                
                uint value = 0;
                int count = 0;
                // Characters outside '!'..'u' inside a group are skipped and not counted.
                for (int j = 0; j < 5 && i + j < str.Length; j++)
                {
                    char c = str[i + j];
                    if (c >= '!' && c <= 'u')
                    {
                        value = value * 85 + (uint)(c - '!');
                        count++;
                    }
                }
                
                // A trailing single character cannot form a byte, so decoding stops. Shorter
                // groups are padded with digit 84 and yield count − 1 bytes.
                if (count < 2) break;
                
                // Pad with 'u' for remaining bytes (84)
                for (int j = count; j < 5; j++)
                    value = value * 85 + 84;
                
                // Reversing on little-endian hosts puts the most significant byte first, the order
                // the group's digits encode.
                var bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                
                // Example: a final group of 3 characters produces 2 bytes; a full group of 5
                // produces 4.
                for (int j = 0; j < count - 1 && j < 4; j++)
                    result.Add(bytes[j]);
                
                // Advances by the counted characters, so a group containing skipped characters
                // resumes right after the last counted one.
                i += count;
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Decodes LZW encoded data (9 to 12 bit codes, 256 = clear table, 257 = end of data).
        /// </summary>
        private byte[] DecodeLZW(byte[] data)
        {
            // Dictionary-based LZW with MSB-first codes: the table starts with the 256 single
            // bytes, codes grow from 9 to at most 12 bits, and each new entry is the previous
            // entry plus the first byte of the current one. Any exception returns the input
            // unchanged.
            try
            {
                var output = new List<byte>();
                var codeTable = new Dictionary<int, byte[]>();
                for (int i = 0; i < 256; i++)
                {
                    codeTable[i] = new[] { (byte)i };
                }

                // 256 and 257 are reserved, so the first learned code is 258.
                int nextCode = 258;
                int codeLength = 9;
                int bitPosition = 0;
                int previousCode = -1;

                // Stops when fewer bits remain than the current code width, dropping any final
                // partial code.
                while (bitPosition + codeLength <= data.Length * 8)
                {
                    int currentCode = ReadBits(data, bitPosition, codeLength);
                    bitPosition += codeLength;

                    // A clear code resets the table, width and previous code, so the next code is
                    // emitted without adding an entry.
                    if (currentCode == 256)
                    {
                        // Clear table
                        codeTable.Clear();
                        for (int i = 0; i < 256; i++)
                        {
                            codeTable[i] = new[] { (byte)i };
                        }
                        nextCode = 258;
                        codeLength = 9;
                        previousCode = -1;
                        continue;
                    }

                    if (currentCode == 257)
                        break; // End of data

                    byte[] entry;
                    // A known code is emitted directly; the next line handles the code that is
                    // about to be defined.
                    if (codeTable.ContainsKey(currentCode))
                    {
                        entry = codeTable[currentCode];
                    }
                    else if (currentCode == nextCode && previousCode >= 0)
                    {
                        // Code not in table yet: previous entry plus its own first byte
                        var previousEntry = codeTable[previousCode];
                        entry = new byte[previousEntry.Length + 1];
                        Array.Copy(previousEntry, entry, previousEntry.Length);
                        entry[previousEntry.Length] = previousEntry[0];
                    }
                    else
                    {
                        // Any other unknown code stops decoding and keeps what was produced so
                        // far.
                        break;
                    }

                    output.AddRange(entry);

                    // The table never exceeds 4096 entries, the largest 12-bit code space.
                    if (previousCode >= 0 && nextCode < 4096)
                    {
                        var baseEntry = codeTable[previousCode];
                        var newEntry = new byte[baseEntry.Length + 1];
                        Array.Copy(baseEntry, newEntry, baseEntry.Length);
                        newEntry[baseEntry.Length] = entry[0];
                        codeTable[nextCode++] = newEntry;
                        // Width grows as soon as nextCode reaches the next power of two, e.g.
                        // after entry 511 is added nextCode is 512 and reading switches to 10
                        // bits.
                        if (nextCode >= (1 << codeLength) && codeLength < 12)
                            codeLength++;
                    }

                    previousCode = currentCode;
                }

                return output.ToArray();
            }
            catch
            {
                return data;
            }
        }

        /// <summary>
        /// Reads a big-endian bit field from the data
        /// </summary>
        private int ReadBits(byte[] data, int bitPosition, int numBits)
        {
            // Reads numBits bits starting at bitPosition, most significant first. Example:
            // bitPosition 9 with 9 bits reads bit 1 of byte 1 through bit 1 of byte 2. Bits beyond
            // the array read as 0.
            int result = 0;
            for (int i = 0; i < numBits; i++)
            {
                int byteIndex = (bitPosition + i) / 8;
                int bitIndex = 7 - (bitPosition + i) % 8;
                if (byteIndex < data.Length)
                {
                    if ((data[byteIndex] & (1 << bitIndex)) != 0)
                        result |= 1 << (numBits - 1 - i);
                }
            }
            return result;
        }

        /// <summary>
        /// Extracts text from content stream operators
        /// </summary>
        private string ExtractTextFromContentStream(byte[] streamData)
        {
            // Plain-text path for one content stream: concatenates the text of every BT…ET block
            // with a space after each, or treats the whole stream as one block when there are
            // none.
            if (streamData == null || streamData.Length == 0) return string.Empty;
            
            // ISO-8859-1 yields one char per byte, so string operands keep their exact byte values
            // 0–255 for font mapping.
            var content = Encoding.GetEncoding("ISO-8859-1").GetString(streamData);
            var textBuilder = new StringBuilder();
            // Passed by ref so a Tf in one text block stays in effect for later blocks without
            // their own Tf.
            string currentFont = null;
            
            // Find all BT...ET blocks (text objects)
            var btEtRegex = new Regex(@"BT\s*(.*?)\s*ET", RegexOptions.Singleline);
            var matches = btEtRegex.Matches(content);
            
            foreach (Match match in matches)
            {
                var textBlock = match.Groups[1].Value;
                var blockText = ExtractTextFromTextObject(textBlock, ref currentFont);
                if (!string.IsNullOrWhiteSpace(blockText))
                {
                    textBuilder.Append(blockText);
                    textBuilder.Append(" ");
                }
            }
            
            // Also handle cases without BT/ET
            if (matches.Count == 0)
            {
                // Streams without BT/ET are still scanned for show operators as a whole.
                var text = ExtractTextFromTextObject(content, ref currentFont);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    textBuilder.Append(text);
                }
            }
            
            return textBuilder.ToString();
        }

        /// <summary>
        /// Extracts formatted text runs from PDF content stream with style information
        /// </summary>
        private List<TextRun> ExtractFormattedTextFromContentStream(byte[] streamData)
        {
            // Markdown path for one stream; unlike the plain path, each text block starts with no
            // font and a 12-unit size.
            var runs = new List<TextRun>();
            
            if (streamData == null || streamData.Length == 0)
                return runs;
            
            var content = Encoding.GetEncoding("ISO-8859-1").GetString(streamData);
            
            // Parse text blocks
            var btEtRegex = new Regex(@"BT\s*(.*?)\s*ET", RegexOptions.Singleline);
            var matches = btEtRegex.Matches(content);
            
            foreach (Match match in matches)
            {
                var textBlock = match.Groups[1].Value;
                var blockRuns = ExtractFormattedTextFromTextObject(textBlock);
                runs.AddRange(blockRuns);
            }
            
            // Also handle cases without BT/ET
            if (matches.Count == 0)
            {
                var blockRuns = ExtractFormattedTextFromTextObject(content);
                runs.AddRange(blockRuns);
            }
            
            return runs;
        }

        /// <summary>
        /// Extracts text runs with formatting from a text object
        /// </summary>
        private List<TextRun> ExtractFormattedTextFromTextObject(string content)
        {
            // Walks a text block line by line, tracking font, size and position from Tf, Tm, Td/TD
            // and T*, so only operators written on one line are matched together. Position and
            // size reset to defaults for every block.
            var runs = new List<TextRun>();
            string currentFont = null;
            float currentFontSize = 12;
            float lastY = 0;
            float lastX = 0;
            // NaN marks "no earlier run", so the first run of a block never starts a paragraph.
            float previousRunY = float.NaN;
            
            // Track text positioning
            var lines = content.Split('\n');
            
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Blank lines carry no operators and are skipped before any matching.
                if (string.IsNullOrEmpty(trimmedLine)) continue;
                
                // Handle font changes (Tf operator)
                var fontMatch = Regex.Match(trimmedLine, @"/(\w+)\s+([\d.]+)\s+Tf");
                // The size is parsed with invariant culture; a failed parse leaves currentFontSize
                // at 0, which excludes these runs from the base-size calculation.
                if (fontMatch.Success)
                {
                    currentFont = fontMatch.Groups[1].Value;
                    float.TryParse(fontMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, 
                        System.Globalization.CultureInfo.InvariantCulture, out currentFontSize);
                }
                
                // Handle Tm (text matrix) for positioning and font size
                var tmMatch = Regex.Match(trimmedLine, @"[\d.-]+\s+[\d.-]+\s+[\d.-]+\s+[\d.-]+\s+([\d.-]+)\s+([\d.-]+)\s+Tm");
                // The fifth and sixth Tm operands are the translation, so they set absolute X and
                // Y, ignoring scale and rotation.
                if (tmMatch.Success)
                {
                    // Extract Y position for line detection
                    float.TryParse(tmMatch.Groups[1].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out lastX);
                    float.TryParse(tmMatch.Groups[2].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out lastY);
                }
                
                // Handle Td (translate) for relative positioning
                var tdMatch = Regex.Match(trimmedLine, @"([\d.-]+)\s+([\d.-]+)\s+T[dD]");
                // Td and TD add their offsets. Example: Y 700 with "0 -14 Td" becomes 686.
                if (tdMatch.Success)
                {
                    float dx, dy;
                    float.TryParse(tdMatch.Groups[1].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out dx);
                    float.TryParse(tdMatch.Groups[2].Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out dy);
                    lastX += dx;
                    lastY += dy;
                }
                
                // T* is equivalent to 0 -leading TL T* (move down by leading)
                if (trimmedLine == "T*")
                {
                    // A line holding only T* moves down 1.2 × size, e.g. size 10 moves 12 units;
                    // the line is then skipped.
                    lastY -= currentFontSize * 1.2f; // Approximate line spacing
                    continue;
                }
                
                // Extract text from this line with formatting
                var lineRuns = ExtractTextRunsFromOperators(trimmedLine, currentFont, currentFontSize, lastX, lastY);
                
                // Check if this is a new line/paragraph
                foreach (var run in lineRuns)
                {
                    // Detect new paragraph based on significant Y position change
                    if (!float.IsNaN(previousRunY) && Math.Abs(lastY - previousRunY) > currentFontSize * 1.5f)
                    {
                        // A jump of more than 1.5 × size from the previous producing line starts a
                        // paragraph. Example: size 12 flags a 20-unit gap but not a 14-unit one.
                        run.StartsNewParagraph = true;
                    }
                    
                    runs.Add(run);
                }
                
                if (lineRuns.Count > 0)
                {
                    // Updated only when the line produced text, so positioning-only lines do not
                    // reset the gap measurement.
                    previousRunY = lastY;
                }
            }
            
            return runs;
        }

        /// <summary>
        /// Extracts text runs from a single line's operators
        /// </summary>
        private List<TextRun> ExtractTextRunsFromOperators(string line, string fontName, float fontSize, float x, float y)
        {
            // Each operator kind is matched in its own pass, in the order Tj literals, TJ arrays,
            // hex Tj, then ', so runs on one line follow operator kind rather than written order.
            // All runs on the line share the same X, Y and font.
            var runs = new List<TextRun>();
            // Resolved once per line; null fontName gives null and therefore plain style.
            var fontInfo = GetFontInfo(fontName);
            
            // Handle Tj (simple text)
            var tjRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*Tj");
            foreach (Match match in tjRegex.Matches(line))
            {
                var text = DecodeTextString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(text))
                {
                    runs.Add(CreateTextRun(text, fontInfo, fontSize, x, y));
                }
            }
            
            // Handle TJ (text with positioning)
            var tjArrayRegex = new Regex(@"\[(.*?)\]\s*TJ", RegexOptions.Singleline);
            foreach (Match match in tjArrayRegex.Matches(line))
            {
                var arrayContent = match.Groups[1].Value;
                string text;
                
                // Any '<' switches to the parser that understands hex strings inside the array.
                if (arrayContent.Contains("<"))
                {
                    text = ExtractTextFromTJArrayWithHex(arrayContent, fontName);
                }
                else
                {
                    text = ExtractTextFromTJArray(arrayContent, fontName);
                }
                
                if (!string.IsNullOrEmpty(text))
                {
                    runs.Add(CreateTextRun(text, fontInfo, fontSize, x, y));
                }
            }
            
            // Handle hex strings in Tj
            var hexTjRegex = new Regex(@"<([0-9A-Fa-f]+)>\s*Tj");
            foreach (Match match in hexTjRegex.Matches(line))
            {
                var text = DecodeHexString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(text))
                {
                    runs.Add(CreateTextRun(text, fontInfo, fontSize, x, y));
                }
            }
            
            // Handle single quote operator (move to next line and show text)
            var quoteRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*'");
            foreach (Match match in quoteRegex.Matches(line))
            {
                var text = DecodeTextString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(text))
                {
                    var run = CreateTextRun(text, fontInfo, fontSize, x, y);
                    // The ' operator shows text on a new line, which ConvertToMarkdown turns into
                    // a line break.
                    run.StartsNewLine = true;
                    runs.Add(run);
                }
            }
            
            return runs;
        }

        /// <summary>
        /// A null fontInfo leaves bold, italic and monospace all false.
        /// </summary>
        private TextRun CreateTextRun(string text, FontInfo fontInfo, float fontSize, float x, float y)
        {
            return new TextRun
            {
                Text = text,
                FontSize = fontSize,
                IsBold = fontInfo?.IsBold ?? false,
                IsItalic = fontInfo?.IsItalic ?? false,
                IsMonospace = fontInfo?.IsMonospace ?? false,
                X = x,
                Y = y
            };
        }

        /// <summary>
        /// Detects document structure (lists, tables) from text runs
        /// </summary>
        private StructureInfo DetectDocumentStructure(List<TextRun> runs)
        {
            // Finds list lines and one table from run positions. Lines come from grouping runs by
            // Y; a line indented past the most common X or starting with a bullet or number
            // pattern counts as list-like, and lines with two or more runs become table
            // candidates.
            var info = new StructureInfo();
            
            // Fewer than two runs cannot form a list or table, so an empty StructureInfo is
            // returned.
            if (runs == null || runs.Count < 2)
                return info;
            
            // Filter to only non-empty runs
            var validRuns = runs.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
            
            // Calculate X positions and group by similar X
            var xPositions = validRuns.Select(r => (float)Math.Round(r.X, 1)).ToList();
            // The most frequent X, rounded to 0.1, is the body margin; on a tie the earliest-seen
            // value wins because GroupBy keeps first-occurrence order and the sort is stable.
            // Every X greater than this becomes an indent level.
            var baseX = xPositions.GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? 0;
            
            // Find distinct indentation levels (for list items)
            var indentLevels = xPositions.Where(x => x > baseX).Distinct().OrderBy(x => x).ToList();
            
            // Group runs by Y position (lines)
            var lines = GroupRunsByLine(validRuns, 3f); // 3pt tolerance
            
            // Multi-column lines are collected as table row candidates
            var lineCandidates = new List<TableRowCandidate>();
            
            // These three values carry list context from one line to the next.
            float? lastListItemY = null;
            int consecutiveListItems = 0;
            float lastListIndent = 0;
            
            // Descending Y goes from the top of the page down, since PDF Y grows upward.
            foreach (var lineGroup in lines.OrderByDescending(g => g.Key))
            {
                // Runs left to right, so the first run gives the line's indent and the cells
                // follow column order.
                var sortedRuns = lineGroup.Value.OrderBy(r => r.X).ToList();
                if (sortedRuns.Count == 0) continue;
                
                var firstRun = sortedRuns[0];
                // Rounded to 0.1 like the margin so the comparisons below are consistent.
                var lineX = (float)Math.Round(firstRun.X, 1);
                var lineY = lineGroup.Key;
                
                // Check if this looks like a list item
                var isIndented = lineX > baseX + 5;
                var startsWithBullet = false;
                
                // Cell texts are trimmed and joined with single spaces, so a bullet or number at
                // the start is visible to the regex.
                var fullText = string.Join(" ", sortedRuns.Select(r => r.Text?.Trim()));
                
                // Check for bullet characters or numbered list patterns
                var bulletMatch = Regex.Match(fullText, @"^([•\-\*►▪◦‣⁃]|\d+[\.\):]|[a-zA-Z][\.\):])");
                // Matches a bullet glyph, "-" or "*", digits followed by ".", ")" or ":", or one
                // letter followed by one of those, e.g. "3)" or "b.".
                if (bulletMatch.Success)
                {
                    startsWithBullet = true;
                }
                
                if (isIndented || startsWithBullet)
                {
                    // Determine level based on X position
                    var level = 0;
                    // Level counts indent levels at or left of lineX + 2. Example: levels [72, 90]
                    // and lineX 90 give 2; lineX 80 gives 1.
                    foreach (var levelX in indentLevels)
                    {
                        if (lineX >= levelX - 2) level++;
                        else break;
                    }
                    
                    // Lines close to the previous list line extend the current run of list items
                    if (lastListItemY == null || Math.Abs(lineY - lastListItemY.Value) < 50)
                    {
                        // Only from the second consecutive list-like line within 50 units of the
                        // previous one is an entry recorded, so a lone indented or bulleted line
                        // is never listed.
                        consecutiveListItems++;
                        if (consecutiveListItems >= 2)
                        {
                            info.ListItems[lineY] = new ListItemInfo
                            {
                                Level = Math.Max(1, level),
                                IsNumbered = Regex.IsMatch(fullText, @"^\d+[\.\):]"),
                                MarkerText = startsWithBullet ? bulletMatch.Value : null
                            };
                        }
                        // Remembered so that wrapped continuation lines at this indent keep the
                        // list going.
                        lastListIndent = lineX;
                    }
                    else
                    {
                        // A gap of 50 units or more starts a new run of list lines, counting this
                        // one as its first.
                        consecutiveListItems = 1;
                    }
                    // The last list line's Y is the reference for the 50-unit gap test.
                    lastListItemY = lineY;
                }
                else
                {
                    // A line aligned with the last list indent is a wrapped continuation and keeps the list going
                    if (consecutiveListItems == 0 || Math.Abs(lineX - lastListIndent) >= 3)
                    {
                        // A non-list line ends the list unless it starts within 3 units of the
                        // last list indent.
                        consecutiveListItems = 0;
                        lastListItemY = null;
                    }
                }
                
                // Track potential table rows (multiple columns at similar Y, consistent X positions)
                if (sortedRuns.Count >= 2)
                {
                    // Column X values are rounded to whole units for the 20-unit alignment test in
                    // DetectTablesFromCandidates.
                    var columnXs = sortedRuns.Select(r => (float)Math.Round(r.X, 0)).ToList();
                    
                    lineCandidates.Add(new TableRowCandidate
                    {
                        Y = lineY,
                        ColumnXs = columnXs,
                        Cells = sortedRuns.Select(r => r.Text?.Trim() ?? "").ToList()
                    });
                }
            }
            
            // Detect table rows from candidates
            DetectTablesFromCandidates(lineCandidates, info);
            
            return info;
        }

        /// <summary>
        /// Outputs a markdown table from the StructureInfo
        /// </summary>
        private void OutputMarkdownTable(StringBuilder markdown, StructureInfo structureInfo)
        {
            // Writes rows top to bottom with the first row as header, padding short rows with
            // empty cells to the widest row and escaping pipes inside cells.
            if (structureInfo.TableRows.Count < 2) return;
            
            var rows = structureInfo.TableRows.OrderByDescending(r => r.Key).ToList();
            // maxCols sets the header and separator width for every row.
            var maxCols = rows.Max(r => r.Value.Count);
            
            // Header row
            var header = rows[0].Value;
            markdown.Append("| ");
            for (int i = 0; i < maxCols; i++)
            {
                var cell = i < header.Count ? header[i] : "";
                // Pipes in cell text are escaped so they do not split the Markdown row.
                markdown.Append(cell.Replace("|", "\\|"));
                markdown.Append(" | ");
            }
            markdown.AppendLine();
            
            // Separator row
            markdown.Append("|");
            for (int i = 0; i < maxCols; i++)
            {
                markdown.Append(" --- |");
            }
            markdown.AppendLine();
            
            // Data rows
            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r].Value;
                markdown.Append("| ");
                for (int i = 0; i < maxCols; i++)
                {
                    var cell = i < row.Count ? row[i] : "";
                    markdown.Append(cell.Replace("|", "\\|"));
                    markdown.Append(" | ");
                }
                markdown.AppendLine();
            }
        }

        /// <summary>
        /// Detects actual tables from line candidates
        /// </summary>
        private void DetectTablesFromCandidates(List<TableRowCandidate> candidates, StructureInfo info)
        {
            // Picks one table: candidates are grouped by column count, richest groups first, and
            // within a group rows are clustered by aligned column X values; the first group
            // yielding a cluster of two or more rows becomes the table.
            if (candidates.Count < 2) return;
            
            // Filter to only rows with multiple columns
            var multiColRows = candidates.Where(c => c.Cells.All(cell => !string.IsNullOrWhiteSpace(cell))).ToList();
            // Prefers rows whose cells are all non-blank, falling back to every candidate when
            // fewer than two qualify.
            if (multiColRows.Count < 2)
            {
                multiColRows = candidates;
            }
            
            // Group by similar column count
            var colGroups = multiColRows
                .GroupBy(c => c.ColumnXs.Count)
                .Where(g => g.Count() >= 2)
                .OrderByDescending(g => g.Key)
                .ThenByDescending(g => g.Count());
            
            // Only column counts shared by two or more rows are tried, most columns first, then
            // more rows.
            foreach (var colGroup in colGroups)
            {
                var rows = colGroup.ToList();
                
                // Check for consistent column X positions across rows
                var tableRowGroups = new List<List<TableRowCandidate>>();
                var usedRows = new HashSet<int>();
                
                // Greedy clustering: each unused row seeds a group and takes every later unused
                // row aligned with the seed, not with other members.
                for (int i = 0; i < rows.Count; i++)
                {
                    if (usedRows.Contains(i)) continue;
                    
                    var group = new List<TableRowCandidate> { rows[i] };
                    usedRows.Add(i);
                    
                    for (int j = i + 1; j < rows.Count; j++)
                    {
                        if (usedRows.Contains(j)) continue;
                        
                        // Check column alignment
                        var match = 0;
                        // Columns are compared by index, only up to the shorter row's count.
                        for (int k = 0; k < rows[i].ColumnXs.Count && k < rows[j].ColumnXs.Count; k++)
                        {
                            if (Math.Abs(rows[i].ColumnXs[k] - rows[j].ColumnXs[k]) < 20)
                                match++;
                        }
                        
                        // Two columns within 20 units are enough. Example: seed [72, 200, 320] and
                        // row [70, 210, 400] match at two columns and join.
                        if (match >= 2) // At least 2 columns match
                        {
                            group.Add(rows[j]);
                            usedRows.Add(j);
                        }
                    }
                    
                    // Single rows are dropped; a table needs at least two.
                    if (group.Count >= 2)
                        tableRowGroups.Add(group);
                }
                
                // Pick the largest table group
                var bestTable = tableRowGroups.OrderByDescending(g => g.Count).FirstOrDefault();
                // The break below means only the first column-count group that yields a cluster is
                // used.
                if (bestTable != null && bestTable.Count >= 2)
                {
                    // Store all rows (header + data)
                    foreach (var row in bestTable.OrderByDescending(r => r.Y))
                    {
                        // Rows are keyed by Y, so two rows at the same Y keep only the last cell
                        // list.
                        info.TableRows[row.Y] = row.Cells;
                    }
                    // Column positions come from the first row in the cluster, which is the seed
                    // row.
                    info.TableColumns = bestTable[0].ColumnXs;
                    break;
                }
            }
        }

        /// <summary>
        /// Groups text runs by their Y position (line)
        /// </summary>
        private Dictionary<float, List<TextRun>> GroupRunsByLine(List<TextRun> runs, float tolerance)
        {
            // Groups runs into lines. Y is first rounded to a multiple of the tolerance, e.g.
            // 701.2 with tolerance 3 gives 702, then joins an existing key within tolerance or
            // starts a new one.
            var groups = new Dictionary<float, List<TextRun>>();
            
            foreach (var run in runs)
            {
                // Round Y to nearest tolerance to group nearby lines
                float roundedY = (float)Math.Round(run.Y / tolerance) * tolerance;
                
                // Check if we have a group for this Y
                float key = groups.Keys.FirstOrDefault(k => Math.Abs(k - roundedY) < tolerance);
                // FirstOrDefault returns 0 when no key is close, so 0 is ambiguous; the extra
                // ContainsKey(0) and distance checks tell a real key of 0 from "none found".
                if (key != 0 || groups.ContainsKey(0))
                {
                    if (Math.Abs(key - roundedY) < tolerance)
                    {
                        groups[key].Add(run);
                        continue;
                    }
                }
                
                // A new line is keyed by its own rounded Y, which later runs compare against.
                groups[roundedY] = new List<TextRun> { run };
            }
            
            return groups;
        }

        /// <summary>
        /// Gets font info for a font name
        /// </summary>
        private FontInfo GetFontInfo(string fontName)
        {
            // Lookup by the given name, so a resource name resolves only if it equals "F" plus a
            // font object number; _fontResourceToBaseFont is not consulted here.
            if (string.IsNullOrEmpty(fontName)) return null;
            
            // Try direct lookup first. Font info is stored by both BaseFont name and its
            // local resource name (e.g. /F3), so we can resolve either form here.
            if (_fontInfos.TryGetValue(fontName, out var info))
            {
                // Otherwise styles are guessed from the name itself, so a plain name like "F1"
                // gets no styling.
                return info;
            }

            // No known font — derive styling from the name itself.
            return new FontInfo
            {
                BaseFontName = fontName,
                IsBold = IsBoldFont(fontName),
                IsItalic = IsItalicFont(fontName),
                IsMonospace = IsMonospaceFont(fontName)
            };
        }

        /// <summary>
        /// Converts extracted text runs to Markdown format
        /// </summary>
        private string ConvertToMarkdown(List<TextRun> runs)
        {
            // Two passes: structure detection over all runs first, then a sequential walk that
            // emits list markers, headings, bold/italic markers and code fences, tracking list and
            // code-block state between runs.
            if (runs == null || runs.Count == 0) return string.Empty;
            
            var markdown = new StringBuilder();
            
            // Calculate base font size (most common font size)
            var fontSizes = runs.Where(r => r.FontSize > 0).Select(r => r.FontSize).ToList();
            // Base size is the most common size rounded to a whole number, ignoring zero sizes.
            // Example: sizes 10, 10, 10.2, 18 give base 10, so the 18 run becomes a level 2
            // heading (ratio 1.8).
            var baseFontSize = fontSizes.Count > 0 
                ? (float)fontSizes.GroupBy(s => Math.Round(s)).OrderByDescending(g => g.Count()).First().Key 
                : 12f;
            
            // First pass: detect document structure (lists, tables)
            var structureInfo = DetectDocumentStructure(runs);
            
            // lastRun drives spacing and the "first run on a list line" test; inCodeBlock and
            // inList carry fence and list state across runs.
            TextRun lastRun = null;
            var inCodeBlock = false;
            var inList = false;
            var listLevel = 0;
            // Set once the table is written, so its runs are not emitted a second time.
            var tableEmitted = false;
            
            // Output markdown table if detected
            if (structureInfo.TableRows.Count >= 2)
            {
                // The table is written before all other text, regardless of where it sits on the
                // page.
                OutputMarkdownTable(markdown, structureInfo);
                tableEmitted = true;
                markdown.AppendLine();
            }
            
            // Second pass: convert runs to markdown
            foreach (var run in runs)
            {
                if (string.IsNullOrWhiteSpace(run.Text)) continue;
                
                var text = run.Text.Trim();
                // Next, runs whose Y lies within 5 units of any table row are dropped as already
                // written.
                if (string.IsNullOrEmpty(text)) continue;
                
                // Skip runs already written as part of the table
                if (tableEmitted && structureInfo.TableRows.Keys.Any(y => Math.Abs(y - run.Y) < 5))
                    continue;
                
                // Detect list items
                var roundedY = (float)Math.Round(run.Y, 1);
                // List membership matches by Y within 3 units of a recorded list line.
                var isListItem = structureInfo.ListItems.Keys.Any(y => Math.Abs(y - roundedY) < 3);
                ListItemInfo listInfo = null;
                if (isListItem)
                {
                    // The first matching key is used when several lie within range.
                    var key = structureInfo.ListItems.Keys.First(y => Math.Abs(y - roundedY) < 3);
                    listInfo = structureInfo.ListItems[key];
                }
                
                // Handle list state tracking
                if (isListItem && listInfo != null && !inList)
                {
                    // listLevel is taken from the first item and kept for the whole list; nested
                    // levels of later items do not change it.
                    inList = true;
                    listLevel = listInfo.Level;
                    if (markdown.Length > 0 && !markdown.ToString().EndsWith("\n"))
                        markdown.AppendLine();
                }
                else if (inList && !isListItem)
                {
                    // The first non-list run ends the list and forces a line break.
                    inList = false;
                    listLevel = 0;
                    if (!markdown.ToString().EndsWith("\n"))
                        markdown.AppendLine();
                }
                
                // Handle paragraph breaks
                if (run.StartsNewParagraph && markdown.Length > 0 && !inList)
                {
                    // Close code block if open
                    if (inCodeBlock)
                    {
                        // Paragraph breaks are ignored inside lists; outside, they close an open
                        // code fence and add a blank line.
                        markdown.AppendLine("```");
                        inCodeBlock = false;
                    }
                    markdown.AppendLine();
                    markdown.AppendLine();
                }
                else if (run.StartsNewLine && markdown.Length > 0)
                {
                    // A ' operator run starts on its own line even without a paragraph gap.
                    markdown.AppendLine();
                }
                
                // Detect heading levels based on font size
                var headingLevel = DetermineHeadingLevel(run.FontSize, baseFontSize);
                
                // Handle monospace (code-like) text
                if (run.IsMonospace && !inCodeBlock)
                {
                    // Check if this looks like a code block (long or multi-line)
                    var looksLikeCode = text.Length > 60 || text.Contains('\n');
                    
                    // Monospace text over 60 characters or containing a newline opens a fenced
                    // block; shorter text becomes inline code.
                    if (looksLikeCode)
                    {
                        markdown.AppendLine();
                        markdown.AppendLine("```");
                        inCodeBlock = true;
                    }
                    else
                    {
                        // Inline code
                        text = $"`{text}`";
                    }
                }
                else if (!run.IsMonospace && inCodeBlock)
                {
                    // The first non-monospace run after a fence closes it.
                    markdown.AppendLine("```");
                    inCodeBlock = false;
                }
                
                // Apply markdown formatting
                if (headingLevel > 0 && headingLevel <= 6)
                {
                    // A heading closes any open fence and list before it is written on its own
                    // line with a blank line before it.
                    if (inCodeBlock)
                    {
                        markdown.AppendLine("```");
                        inCodeBlock = false;
                    }
                    if (inList)
                    {
                        inList = false;
                        listLevel = 0;
                    }
                    // Ensures a blank line before the heading unless the output already ends with
                    // one.
                    if (markdown.Length > 0 && !markdown.ToString().EndsWith("\n\n"))
                    {
                        if (!markdown.ToString().EndsWith("\n")) markdown.AppendLine();
                        markdown.AppendLine();
                    }
                    
                    // Example: level 2 writes "## " followed by the run text.
                    markdown.Append(new string('#', headingLevel));
                    markdown.Append(" ");
                    markdown.AppendLine(text);
                }
                else if (!inCodeBlock)
                {
                    // Only the first run on a list item's line gets a list marker
                    var startsListItem = inList && listInfo != null && (lastRun == null || Math.Abs(run.Y - lastRun.Y) > 2);
                    
                    // Regular text with formatting
                    var formattedText = text;
                    
                    // Apply bold/italic formatting
                    if (run.IsBold && run.IsItalic)
                    {
                        // Style markers wrap the trimmed run text: both styles give ***text***,
                        // bold **text**, italic *text*.
                        formattedText = $"***{formattedText}***";
                    }
                    else if (run.IsBold)
                    {
                        formattedText = $"**{formattedText}**";
                    }
                    else if (run.IsItalic)
                    {
                        formattedText = $"*{formattedText}*";
                    }
                    
                    // Add list markers for list items
                    if (startsListItem)
                    {
                        // Only a run whose Y differs by more than 2 from the previous run starts a
                        // list item; numbered items are all written as "1. ", leaving numbering to
                        // the Markdown renderer.
                        if (!markdown.ToString().EndsWith("\n"))
                            markdown.AppendLine();
                        // Two spaces per level above 1; Level is at least 1 from the Math.Max in
                        // DetectDocumentStructure, so the count is never negative.
                        var indent = new string(' ', (listLevel - 1) * 2);
                        if (listInfo.IsNumbered)
                        {
                            markdown.Append(indent + "1. ");
                        }
                        else
                        {
                            markdown.Append(indent + "- ");
                        }
                        markdown.Append(formattedText);
                    }
                    else
                    {
                        // Add space if needed between runs
                        if (lastRun != null && markdown.Length > 0 &&
                            !markdown.ToString().EndsWith(" ") && 
                            !markdown.ToString().EndsWith("\n") &&
                            !markdown.ToString().EndsWith("- ") &&
                            !markdown.ToString().EndsWith(". ") &&
                            !formattedText.StartsWith(" "))
                        {
                            // A separating space is added unless the output already ends in a
                            // space, newline, "- " or ". ".
                            markdown.Append(" ");
                        }
                        
                        markdown.Append(formattedText);
                    }
                }
                else
                {
                    // Inside code block - append raw
                    markdown.Append(text);
                }
                
                // Tracks the last emitted run, not the last run seen, since skipped runs never get
                // here.
                lastRun = run;
            }
            
            // Close any open code block
            if (inCodeBlock)
            {
                // A fence still open at the end is closed so the Markdown stays balanced.
                markdown.AppendLine();
                markdown.AppendLine("```");
            }
            
            // Cleanup and return
            var result = CleanupMarkdown(markdown.ToString());
            return result;
        }

        /// <summary>
        /// Determines heading level based on font size relative to base
        /// </summary>
        private int DetermineHeadingLevel(float fontSize, float baseFontSize)
        {
            // Only sizes above the base qualify. Example with base 10: 20 → H1, 17 → H2, 14 → H3,
            // 12 → H4, 11 → H5, 10.5 → none. Level 6 is never returned.
            if (baseFontSize <= 0 || fontSize <= baseFontSize) return 0;
            
            var ratio = fontSize / baseFontSize;
            
            if (ratio >= 2.0f) return 1;      // H1
            if (ratio >= 1.7f) return 2;      // H2
            if (ratio >= 1.4f) return 3;      // H3
            if (ratio >= 1.2f) return 4;      // H4
            if (ratio >= 1.1f) return 5;      // H5
            
            return 0; // Not a heading
        }

        /// <summary>
        /// Cleans up markdown output
        /// </summary>
        private string CleanupMarkdown(string markdown)
        {
            // Normalizes line endings, caps blank runs, strips empty style markers and removes
            // every character outside printable ASCII, U+00A0–U+00FF, newline and tab, so
            // characters beyond U+00FF from CMaps do not reach the Markdown output.
            if (string.IsNullOrEmpty(markdown)) return string.Empty;
            
            // Normalize line endings
            markdown = Regex.Replace(markdown, @"\r\n|\r", "\n");
            
            // Remove excessive blank lines
            markdown = Regex.Replace(markdown, @"\n{4,}", "\n\n\n");
            
            // Remove leftover empty formatting markers
            markdown = Regex.Replace(markdown, @"\*\*\s+\*\*", " ");
            markdown = Regex.Replace(markdown, @"\*\s+\*", " ");
            markdown = Regex.Replace(markdown, @"\*\*\s*\*\*", "");
            markdown = Regex.Replace(markdown, @"\*\s*\*", "");
            markdown = Regex.Replace(markdown, @"`\s*`", "");
            
            // Clean up spaces around formatting markers
            markdown = Regex.Replace(markdown, @"\*\*\s+", "** ");
            markdown = Regex.Replace(markdown, @"\s+\*\*", " **");
            
            // Remove control characters
            markdown = Regex.Replace(markdown, @"[^\x20-\x7E\xA0-\xFF\n\t]", "");
            
            return markdown.Trim();
        }

        /// <summary>
        /// Extracts text from a text object block (between BT and ET)
        /// </summary>
        private string ExtractTextFromTextObject(string content, ref string currentFont)
        {
            // Collects text from a block in separate passes per operator kind, each pass in
            // written order, so mixed operators appear grouped by kind. The last Tf in the block
            // governs every string in it, even ones written before it.
            var textBuilder = new StringBuilder();
            var lastOperatorWasText = false;

            // Font selection: "/FontName size Tf" - take the LAST match since the most recent
            // selection governs the runs that follow within this text block.
            var fontRegex = new Regex(@"/(\w+)\s+[\d.]+\s+Tf");
            var fontMatches = fontRegex.Matches(content);
            if (fontMatches.Count > 0)
            {
                // The ref update lets the last font selected here apply to later blocks.
                currentFont = fontMatches[fontMatches.Count - 1].Groups[1].Value;
            }

            // Parse Tj operator: (text) Tj - extract text regardless of line number
            var tjRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*Tj");
            foreach (Match match in tjRegex.Matches(content))
            {
                var text = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    if (lastOperatorWasText) textBuilder.Append(" ");
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            // Parse TJ operator: [(text1) -X (text2) ...] TJ
            var tjArrayRegex = new Regex(@"\[(.*?)\]\s*TJ", RegexOptions.Singleline);
            // Arrays also pass through the literal-only parser; arrays holding hex strings are
            // handled again in the hex pass below.
            foreach (Match match in tjArrayRegex.Matches(content))
            {
                var arrayContent = match.Groups[1].Value;
                var text = ExtractTextFromTJArray(arrayContent, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    if (lastOperatorWasText) textBuilder.Append(" ");
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            // Parse single quote operator (move to next line and show text): 'text'
            var quoteRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*'");
            foreach (Match match in quoteRegex.Matches(content))
            {
                var text = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    // ' and " each begin a new output line before their text.
                    textBuilder.AppendLine();
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            // Parse double quote operator (aw ac string ") - word spacing and char spacing
            var doubleQuoteRegex = new Regex(@"[\d.-]+\s+[\d.-]+\s+\(((?:\\.|[^()\\])*)\)\s*""");
            // The " operator takes word and character spacing numbers before the string; both are
            // ignored.
            foreach (Match match in doubleQuoteRegex.Matches(content))
            {
                var text = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    textBuilder.AppendLine();
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            // Handle hex strings in Tj operator: <48656C6C6F> Tj
            var hexTjRegex = new Regex(@"<([0-9A-Fa-f]+)>\s*Tj");
            foreach (Match match in hexTjRegex.Matches(content))
            {
                var hex = match.Groups[1].Value;
                var text = DecodeHexString(hex, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    if (lastOperatorWasText) textBuilder.Append(" ");
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            // Handle hex strings in TJ arrays: [<4142> 123 <4344>] TJ
            var hexTJRegex = new Regex(@"\[([^\]]*<[0-9A-Fa-f]+>[^\]]*)\]\s*TJ", RegexOptions.Singleline);
            // Matches only arrays containing at least one hex string and parses them with hex
            // support.
            foreach (Match match in hexTJRegex.Matches(content))
            {
                var arrayContent = match.Groups[1].Value;
                var text = ExtractTextFromTJArrayWithHex(arrayContent, currentFont);
                if (!string.IsNullOrEmpty(text))
                {
                    if (lastOperatorWasText) textBuilder.Append(" ");
                    textBuilder.Append(text);
                    lastOperatorWasText = true;
                }
            }

            return textBuilder.ToString();
        }

        /// <summary>
        /// Extracts text from a TJ array, handling character spacing adjustments
        /// </summary>
        private string ExtractTextFromTJArray(string arrayContent, string font)
        {
            // Joins literal strings in the array, turning large spacing numbers into word breaks.
            // Only integers are recognised, so "-120.5" is read as -120 and 5.
            var textBuilder = new StringBuilder();
            
            // Match strings (text) or numbers
            var itemRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)|(-?\d+)");
            var items = itemRegex.Matches(arrayContent);
            
            foreach (Match item in items)
            {
                if (item.Groups[1].Success)
                {
                    // String literal
                    var text = DecodeTextString(item.Groups[1].Value, font);
                    textBuilder.Append(text);
                }
                else if (item.Groups[2].Success)
                {
                    // Number (character spacing adjustment)
                    if (int.TryParse(item.Groups[2].Value, out int adjustment))
                    {
                        // Large adjustments usually indicate word breaks
                        AppendTJSpacingIfNeeded(textBuilder, adjustment);
                    }
                }
            }
            
            return textBuilder.ToString();
        }

        /// <summary>
        /// Like ExtractTextFromTJArray but also decodes &lt;hex&gt; items through DecodeHexString
        /// with the same font.
        /// </summary>
        private string ExtractTextFromTJArrayWithHex(string arrayContent, string font)
        {
            var textBuilder = new StringBuilder();
            
            // Match strings: (text), <hex>, or numbers
            var itemRegex = new Regex(@"\(((?:\\.|[^()\\])*)\)|<([0-9A-Fa-f]+)>|(-?\d+)");
            var items = itemRegex.Matches(arrayContent);
            
            foreach (Match item in items)
            {
                if (item.Groups[1].Success)
                {
                    // String literal
                    var text = DecodeTextString(item.Groups[1].Value, font);
                    textBuilder.Append(text);
                }
                else if (item.Groups[2].Success)
                {
                    // Hex string
                    var text = DecodeHexString(item.Groups[2].Value, font);
                    textBuilder.Append(text);
                }
                else if (item.Groups[3].Success)
                {
                    // Number (spacing adjustment)
                    if (int.TryParse(item.Groups[3].Value, out int adjustment))
                    {
                        AppendTJSpacingIfNeeded(textBuilder, adjustment);
                    }
                }
            }
            
            return textBuilder.ToString();
        }

        /// <summary>
        /// Example: -250 inserts one space, -40 inserts none. Nothing is added before any text or
        /// after existing whitespace, so repeated adjustments never stack spaces.
        /// </summary>
        private void AppendTJSpacingIfNeeded(StringBuilder textBuilder, int adjustment)
        {
            // TJ numeric adjustments are glyph-space displacements, not reliable proof of
            // a visual word break. Only inject a space at larger adjustments so
            // broken words from fonts with unusual kerning/spacing data are reassembled.
            if (Math.Abs(adjustment) < 100) return;
            if (textBuilder.Length == 0) return;
            if (!char.IsWhiteSpace(textBuilder[textBuilder.Length - 1]))
            {
                textBuilder.Append(" ");
            }
        }

        /// <summary>
        /// Decodes text string handling escape sequences and encoding
        /// </summary>
        private string DecodeTextString(string encoded, string font)
        {
            // Resolves backslash escapes in a literal string: \n, \r, \t, \b, \f are appended as
            // control characters directly, escaped parentheses, backslash and octal codes go
            // through DecodeCharacter, and any other escaped character is kept as is.
            if (string.IsNullOrEmpty(encoded)) return string.Empty;
            
            var decoded = new StringBuilder();
            
            for (int i = 0; i < encoded.Length; i++)
            {
                if (encoded[i] == '\\' && i + 1 < encoded.Length)
                {
                    char next = encoded[i + 1];
                    switch (next)
                    {
                        case 'n': decoded.Append('\n'); i++; break;
                        case 'r': decoded.Append('\r'); i++; break;
                        case 't': decoded.Append('\t'); i++; break;
                        case 'b': decoded.Append('\b'); i++; break;
                        case 'f': decoded.Append('\f'); i++; break;
                        // Escaped delimiters still pass through font mapping, since a CMap may
                        // remap those codes.
                        case '(': decoded.Append(DecodeCharacter(40, font)); i++; break;
                        case ')': decoded.Append(DecodeCharacter(41, font)); i++; break;
                        case '\\': decoded.Append(DecodeCharacter(92, font)); i++; break;
                        default:
                            // Octal escape
                            if (next >= '0' && next <= '7')
                            {
                                var octal = new StringBuilder();
                                int j = i + 1;
                                // Up to three octal digits: "\101" gives 65 and "\1234" gives 83
                                // followed by a plain "4".
                                while (j < encoded.Length && j < i + 4 && encoded[j] >= '0' && encoded[j] <= '7')
                                {
                                    octal.Append(encoded[j]);
                                    j++;
                                }
                                int charCode = Convert.ToInt32(octal.ToString(), 8);
                                decoded.Append(DecodeCharacter(charCode, font));
                                // j already points past the digits; the loop's i++ lands on the
                                // next character.
                                i = j - 1;
                            }
                            else
                            {
                                decoded.Append(next);
                                i++;
                            }
                            break;
                    }
                }
                else
                {
                    // Each char is a byte value 0–255 from ISO-8859-1 decoding and is mapped as
                    // that code.
                    decoded.Append(DecodeCharacter(encoded[i], font));
                }
            }
            
            return decoded.ToString();
        }

        /// <summary>
        /// Decodes hex string with proper byte pairing
        /// </summary>
        private string DecodeHexString(string hex, string font)
        {
            // A "FEFF" prefix is read as UTF-16BE; other hex strings are cut into 2- or 4-digit
            // codes chosen by GetHexCodeLength and mapped through the font.
            if (string.IsNullOrEmpty(hex)) return string.Empty;
            
            var decoded = new StringBuilder();
            
            // Handle embedded BOM
            if (hex.Length >= 4 && hex.StartsWith("FEFF", StringComparison.OrdinalIgnoreCase))
            {
                // UTF-16BE
                for (int i = 4; i < hex.Length - 3; i += 4)
                {
                    // Four digits per character after the marker; a trailing partial group is
                    // dropped. Example: "FEFF00410042" gives "AB".
                    int code = Convert.ToInt32(hex.Substring(i, 4), 16);
                    decoded.Append((char)code);
                }
            }
            else
            {
                // Use font-aware code length (2 or 4 hex digits per code)
                int codeLength = GetHexCodeLength(font, hex);
                // Leftover digits that do not fill a code are dropped, e.g. length 10 with 4-digit
                // codes uses only the first 8.
                for (int i = 0; i < hex.Length - (codeLength - 1); i += codeLength)
                {
                    int code = Convert.ToInt32(hex.Substring(i, codeLength), 16);
                    decoded.Append(DecodeCharacter(code, font));
                }
            }
            
            return decoded.ToString();
        }

        /// <summary>
        /// Determines the code length (2 or 4 hex digits) for a hex string based on font encoding
        /// </summary>
        private int GetHexCodeLength(string font, string hex)
        {
            var resolvedFont = font;
            // A resource name is resolved to its base font only when no CMap is stored under the
            // resource name itself.
            if (!string.IsNullOrEmpty(font) && !_toUnicodeMaps.ContainsKey(font) && _fontResourceToBaseFont.ContainsKey(font))
            {
                resolvedFont = _fontResourceToBaseFont[font];
            }
            
            if (!string.IsNullOrEmpty(resolvedFont) && _toUnicodeMaps.ContainsKey(resolvedFont))
            {
                // Any CMap key above 255 means codes are read as 4 hex digits; otherwise 2.
                var cmap = _toUnicodeMaps[resolvedFont];
                // Keys > 255 indicate a CID font with 2-byte codes
                return cmap.Keys.Any(k => k > 255) ? 4 : 2;
            }
            
            // Without a CMap, treat the string as 2-byte codes when most
            // 4-digit groups have a zero high byte
            if (hex.Length % 4 == 0 && hex.Length >= 8)
            {
                // Without a CMap, strings of at least 8 digits and a multiple of 4 long are split
                // into 4-digit groups to test whether they look like 2-byte codes.
                int groupCount = 0;
                int zeroHighByteCount = 0;
                for (int i = 0; i < hex.Length - 3; i += 4)
                {
                    groupCount++;
                    if (hex[i] == '0' && hex[i + 1] == '0')
                    {
                        zeroHighByteCount++;
                    }
                }
                
                // More than 75% of groups starting "00" selects 4 digits. Example:
                // "0041004200430044" has 4 of 4 and gives 4; "41424344" has none and gives 2.
                if (groupCount > 0 && (double)zeroHighByteCount / groupCount > 0.75)
                {
                    return 4;
                }
            }
            
            return 2; // Default to single byte
        }

        /// <summary>
        /// Decodes a single character code to Unicode using the font's ToUnicode map,
        /// its encoding, or ASCII/Windows-1252 fallbacks.
        /// </summary>
        private string DecodeCharacter(int charCode, string font)
        {
            // Resolve font resource name to base font name if needed
            var resolvedFont = font;
            // Tries in order: the font's ToUnicode map, a WinAnsi or MacRoman encoding entry,
            // printable ASCII as is, Windows-1252 for 128–255, control codes, then the code itself
            // as a char.
            if (!string.IsNullOrEmpty(font) && !_toUnicodeMaps.ContainsKey(font) && _fontResourceToBaseFont.ContainsKey(font))
            {
                resolvedFont = _fontResourceToBaseFont[font];
            }
            
            // Strategy 1: Use ToUnicode CMap if available (most reliable)
            if (!string.IsNullOrEmpty(resolvedFont) && _toUnicodeMaps.ContainsKey(resolvedFont))
            {
                // Codes missing from the CMap fall through to the encoding and byte-value
                // fallbacks.
                var cmap = _toUnicodeMaps[resolvedFont];
                if (cmap.ContainsKey(charCode))
                {
                    // The mapped value is cast to one UTF-16 unit.
                    return ((char)cmap[charCode]).ToString();
                }
            }

            // Strategy 2: Check font encoding
            if (!string.IsNullOrEmpty(font) && _fontEncodings.ContainsKey(font))
            {
                // Only these two encoding names are handled; any other value falls through.
                var encoding = _fontEncodings[font];
                if (encoding == "/WinAnsiEncoding")
                {
                    return DecodeWinAnsi(charCode);
                }
                else if (encoding == "/MacRomanEncoding")
                {
                    return DecodeMacRoman(charCode);
                }
            }

            // Strategy 3: Direct ASCII passthrough (32-126)
            if (charCode >= 0x20 && charCode < 127)
            {
                // 32–126 are returned as the same character.
                return ((char)charCode).ToString();
            }

            // Strategy 4: Windows-1252 for 128-255
            if (charCode >= 128 && charCode <= 255)
            {
                // GetEncoding(1252) can throw where code page encodings are not registered; the
                // catch then returns the Latin-1 char with the same value.
                try
                {
                    return Encoding.GetEncoding(1252).GetString(new byte[] { (byte)charCode });
                }
                catch
                {
                    return ((char)charCode).ToString();
                }
            }

            // Strategy 5: Handle PDF-specific control codes
            if (charCode < 32)
            {
                // TAB, LF, CR
                if (charCode == 9) return "\t";
                if (charCode == 10) return "\n";
                if (charCode == 13) return "\r";
                // 9, 10 and 13 keep their meaning; every other code below 32 becomes a space. 127
                // and codes above 255 reach the final direct cast.
                return " "; // Unmapped control char → space
            }

            // Fallback: direct mapping for anything else
            return ((char)charCode).ToString();
        }

        /// <summary>
        /// The byte cast keeps only the low 8 bits, e.g. 0x141 is read as 0x41.
        /// </summary>
        private string DecodeWinAnsi(int code)
        {
            try
            {
                return Encoding.GetEncoding(1252).GetString(new byte[] { (byte)code });
            }
            catch
            {
                return ((char)code).ToString();
            }
        }

        /// <summary>
        /// Code page 10000; like DecodeWinAnsi it falls back to the Latin-1 char when the encoding
        /// is unavailable or throws.
        /// </summary>
        private string DecodeMacRoman(int code)
        {
            try
            {
                return Encoding.GetEncoding(10000).GetString(new byte[] { (byte)code });
            }
            catch
            {
                return ((char)code).ToString();
            }
        }

        /// <summary>
        /// Parses ToUnicode CMap (bfchar and bfrange mappings)
        /// </summary>
        private Dictionary<int, int> ParseToUnicodeCMap(string cmap)
        {
            // Builds code → Unicode from every bfchar block (<src> <dst> pairs) and then every
            // bfrange block (<start> <end> <dst> triples), with later entries overwriting earlier
            // ones.
            var mapping = new Dictionary<int, int>();
            
            // bfchar mappings: <src> <dst> pairs
            var bfcharRegex = new Regex(@"beginbfchar\s*(.*?)\s*endbfchar", RegexOptions.Singleline);
            foreach (Match match in bfcharRegex.Matches(cmap))
            {
                var lines = match.Groups[1].Value;
                // Pairs from all bfchar blocks go into one dictionary.
                var pairRegex = new Regex(@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>");
                foreach (Match pair in pairRegex.Matches(lines))
                {
                    try
                    {
                        // Values too large for Int32 throw and only that entry is skipped.
                        int src = Convert.ToInt32(pair.Groups[1].Value, 16);
                        int dst = Convert.ToInt32(pair.Groups[2].Value, 16);
                        mapping[src] = dst;
                    }
                    catch { }
                }
            }
            
            // bfrange mappings: <start> <end> <dst> triples
            var bfrangeRegex = new Regex(@"beginbfrange\s*(.*?)\s*endbfrange", RegexOptions.Singleline);
            foreach (Match match in bfrangeRegex.Matches(cmap))
            {
                var lines = match.Groups[1].Value;
                var rangeRegex = new Regex(@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>");
                foreach (Match range in rangeRegex.Matches(lines))
                {
                    try
                    {
                        int start = Convert.ToInt32(range.Groups[1].Value, 16);
                        int end = Convert.ToInt32(range.Groups[2].Value, 16);
                        int dstStart = Convert.ToInt32(range.Groups[3].Value, 16);
                        
                        // Character codes are read as at most two bytes, so codes above 0xFFFF are never looked up
                        if (end > 0xFFFF) end = 0xFFFF;
                        
                        // Codes are capped at 0xFFFF. Example: <0020> <007E> <0020> maps 95 codes
                        // to themselves; start above end adds nothing.
                        for (int code = start; code <= end; code++)
                        {
                            mapping[code] = dstStart + (code - start);
                        }
                    }
                    catch { }
                }
            }
            
            return mapping;
        }

        /// <summary>
        /// Fallback text extraction when structured parsing fails
        /// </summary>
        private string FallbackTextExtraction(bool? forceCaesarDecode = null)
        {
            try
            {
                // Scans the entire file, compressed data included, for parenthesised strings,
                // decoding them with no font so only the byte-value fallbacks apply.
                var content = Encoding.GetEncoding("ISO-8859-1").GetString(_data);
                var textBuilder = new StringBuilder();
                
                // Find all text in parentheses (Tj/TJ operators)
                var parenRegex = new Regex(@"\(([^()\\]*(?:\\.[^()\\]*)*)\)");
                var matches = parenRegex.Matches(content);
                
                foreach (Match match in matches)
                {
                    var text = DecodeTextString(match.Groups[1].Value, null);
                    // IsLikelyText drops strings that are mostly control characters, typical of
                    // binary bytes read as text.
                    if (IsLikelyText(text))
                    {
                        textBuilder.Append(text);
                        textBuilder.Append(" ");
                    }
                }
                
                // Goes through the same cleanup and decoding as the structured plain-text path.
                return CleanupExtractedText(textBuilder.ToString(), forceCaesarDecode);
            }
            catch
            {
                return string.Empty;
            }
        }

        private bool IsLikelyText(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return false;
            
            // Check if it looks like actual text (mostly non-control characters)
            int textChars = 0;
            int totalChars = text.Length;
            
            foreach (char c in text)
            {
                if (!char.IsControl(c) || c == '\n' || c == '\r' || c == '\t')
                {
                    textChars++;
                }
            }
            
            // Example: 7 of 10 characters is exactly 0.7 and passes.
            return (double)textChars / totalChars >= 0.7;
        }

        /// <summary>
        /// Order matters: spaces and tabs are collapsed and line endings normalized before blank
        /// lines are capped at one, control characters are removed before the shift test scores the
        /// text, and letter runs are collapsed last.
        /// </summary>
        private string CleanupExtractedText(string text, bool? forceCaesarDecode = null)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            
            // Normalize whitespace
            text = Regex.Replace(text, @"[ \t]+", " ");
            // Normalizing to \n first lets the blank-line cap below see every break.
            text = Regex.Replace(text, @"\r\n|\r|\n", "\n");
            
            // Remove excessive blank lines
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            
            // Remove control characters except newlines/tabs
            text = RemoveUnsupportedControlCharacters(text);

            // ── Caesar cipher detection & auto-decode ──
            text = ApplyCaesarDecoding(text, forceCaesarDecode);

            // Collapsing after decoding means spaced-out letters produced by per-glyph operators
            // are also joined in text that was not decoded.
            text = CollapseSpacedLetterRuns(text);
            
            return text.Trim();
        }

        /// <summary>
        /// Always uses a shift of 3; null defers to ShouldPreferCaesarDecodedText.
        /// </summary>
        private string ApplyCaesarDecoding(string text, bool? forceCaesarDecode)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // An explicit false skips both decoding and its normalization.
            if (forceCaesarDecode == false)
            {
                return text;
            }

            if (forceCaesarDecode == true)
            {
                // A forced decode applies the shift and NormalizeDecodedCipherText without
                // scoring.
                return NormalizeDecodedCipherText(DecodeCaesarCipher(text, 3));
            }

            if (ShouldPreferCaesarDecodedText(text))
            {
                // Returns the decoded and normalized form only when scoring prefers it; otherwise
                // the text is unchanged.
                return NormalizeDecodedCipherText(DecodeCaesarCipher(text, 3));
            }

            return text;
        }

        /// <summary>
        /// Joins runs of four or more single letters separated by whitespace: "d a t a" becomes
        /// "data", while "a b c" is left alone. Whitespace includes newlines, so a run can join
        /// across lines.
        /// </summary>
        private string CollapseSpacedLetterRuns(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // PDF text operators often segment a visible word into single glyph runs.
            // Cipher-decoded output can then render as "d a t a" instead of "data".
            // Collapse only long runs of isolated letters so normal abbreviations and
            // ordinary sentences are left untouched.
            return Regex.Replace(
                text,
                @"(?<!\p{L})(?:\p{L}\s+){3,}\p{L}(?!\p{L})",
                match => Regex.Replace(match.Value, @"\s+", string.Empty));
        }

        /// <summary>
        /// Decoding wins only for text of 20 or more characters whose decoded form scores more than
        /// 3 points higher, and then either cipher indicators are present or the gain is 10 or
        /// more. Example: original 4, decoded 9 needs indicators; decoded 14 passes on score alone.
        /// </summary>
        private bool ShouldPreferCaesarDecodedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length < 20)
            {
                return false;
            }

            // The decoded text is normalized before scoring so joined words can count.
            var decoded = NormalizeDecodedCipherText(DecodeCaesarCipher(text, 3));
            var score = ScoreTextReadability(decoded);
            var originalScore = ScoreTextReadability(text);
            if (score <= originalScore + 3)
            {
                return false;
            }

            // Either condition suffices once the score gain exceeds 3.
            return ContainsCipherIndicators(text) || score >= originalScore + 10;
        }

        /// <summary>
        /// True when the text has three or more all-caps words of five or more letters, three or
        /// more tokens of four or more characters from capitals, digits, "/", "(", ")" and "%", one
        /// spaced-out run of three or more capitals, or over 75% capitals with at least two
        /// all-caps words.
        /// </summary>
        private bool ContainsCipherIndicators(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var upperWordPattern = new Regex(@"\b[A-Z]{5,}\b");
            var alphaNumericWordPattern = new Regex(@"\b[0-9A-Z/()%]{4,}\b");
            var letterSpacedPattern = new Regex(@"\b(?:[A-Z]\s+){2,}[A-Z]\b");
            var uppercaseCount = text.Count(char.IsUpper);
            var letterCount = text.Count(char.IsLetter);
            var uppercaseRatio = letterCount == 0 ? 0 : (double)uppercaseCount / letterCount;

            var upperWordCount = upperWordPattern.Matches(text).Count;
            var alphaNumericWordCount = alphaNumericWordPattern.Matches(text).Count;
            var letterSpacedCount = letterSpacedPattern.Matches(text).Count;

            // Any one condition makes the text look encoded.
            return (upperWordCount >= 3 || alphaNumericWordCount >= 3 || letterSpacedCount >= 1) ||
                   (uppercaseRatio > 0.75 && upperWordCount >= 2);
        }

        /// <summary>
        /// Joins letters split by per-glyph operators, then splits long all-caps runs back into
        /// words.
        /// </summary>
        private string NormalizeDecodedCipherText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Remove artificial letter spacing introduced by per-glyph PDF text
            // operators before testing each uppercase run structurally.
            text = CollapseSpacedLetterRuns(text);

            // Merge common PDF artifacts like "H EL L O" -> "HELLO"
            string previous;
            // Repeats until nothing changes because each replace pass skips overlapping matches.
            // Example: "H EL L O" becomes "HEL L O", then "HELL O", then "HELLO".
            do
            {
                previous = text;
                text = Regex.Replace(text, @"\b([A-Z])\s+([A-Z]{2,})\b", "$1$2");
                text = Regex.Replace(text, @"\b([A-Z]{2,})\s+([A-Z])\b", "$1$2");
                text = Regex.Replace(text, @"\b([A-Z])\s+([A-Z])\b", "$1$2");
            } while (!string.Equals(previous, text, StringComparison.Ordinal));

            // Joining can fuse neighbouring words, so long runs are re-split by scoring.
            text = RestoreWordBoundariesInCipherRuns(text);

            return text;
        }

        private string RestoreWordBoundariesInCipherRuns(string text)
        {
            // Only all-caps runs of 8 to 220 letters are considered for splitting.
            return Regex.Replace(text, @"\b[A-Z]{8,220}\b", match =>
            {
                return TrySegmentCipherToken(match.Value, out var segmented) ? segmented : match.Value;
            });
        }

        /// <summary>
        /// Splits one all-caps token into scored pieces and reports success only when a split
        /// clearly beats the unsplit token.
        /// </summary>
        private bool TrySegmentCipherToken(string token, out string segmented)
        {
            segmented = token;
            if (string.IsNullOrWhiteSpace(token) || token.Length < 8 || token.Length > 220)
            {
                return false;
            }

            // Caches live only for this token, so scoring work is shared between its split
            // attempts but not across tokens.
            var scoreCache = new Dictionary<string, int>(StringComparer.Ordinal);
            var readabilityCache = new Dictionary<string, int>(StringComparer.Ordinal);

            // Tokens over 80 letters go to a cheaper path that splits only a prefix.
            if (token.Length > 80)
            {
                return TrySegmentLongCipherToken(token, scoreCache, readabilityCache, out segmented);
            }

            // Baselines for the whole token that every split is measured against.
            var originalScore = ScoreCipherTokenSegment(token, scoreCache, readabilityCache);
            var originalReadability = ScoreTextReadabilityCached(token, readabilityCache);

            // Tries the full token first, then with one or two trailing letters set aside as a
            // separate word, and stops once the prefix would be shorter than 8.
            for (var trailingRemainder = 0; trailingRemainder <= 2; trailingRemainder++)
            {
                var prefixLength = token.Length - trailingRemainder;
                if (prefixLength < 8)
                {
                    break;
                }

                var prefix = token.Substring(0, prefixLength);
                if (!TrySegmentCipherTokenCore(prefix, scoreCache, readabilityCache, out var prefixSegmented, out var prefixSegmentedScore))
                {
                    continue;
                }

                var readabilityGain = ScoreTextReadabilityCached(prefixSegmented, readabilityCache) - originalReadability;
                var segmentationGain = prefixSegmentedScore - originalScore;
                // A split is accepted with a segmentation gain of 8 or more, or a readability gain
                // of 5 or more.
                var hasTrustedSegmentation = segmentationGain >= 8 || readabilityGain >= 5;
                if (!hasTrustedSegmentation)
                {
                    continue;
                }

                // A set-aside tail is appended after a space as its own word.
                segmented = trailingRemainder == 0
                    ? prefixSegmented
                    : prefixSegmented + " " + token.Substring(prefixLength);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits only a leading prefix of 80, 72, 64, 56, 48 or 40 letters and appends the rest
        /// unchanged after a space; the first prefix that passes the gain test wins.
        /// </summary>
        private bool TrySegmentLongCipherToken(
            string token,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache,
            out string segmented)
        {
            segmented = token;

            // Longer prefixes are tried first to split as much as possible.
            var prefixCandidateLengths = new[] { 80, 72, 64, 56, 48, 40 };
            foreach (var prefixCandidateLength in prefixCandidateLengths)
            {
                // The tail must be longer than 4 letters. Example: a 100-letter token tries 80; an
                // 82-letter token skips 80 and tries 72.
                if (token.Length <= prefixCandidateLength + 4)
                {
                    continue;
                }

                var prefix = token.Substring(0, prefixCandidateLength);
                var prefixOriginalScore = ScoreCipherTokenSegment(prefix, scoreCache, readabilityCache);
                // A prefix that scores as unusable, e.g. with no vowels, cannot be compared and is
                // skipped.
                if (prefixOriginalScore == int.MinValue)
                {
                    continue;
                }

                if (!TrySegmentCipherTokenCore(prefix, scoreCache, readabilityCache, out var prefixSegmented, out var prefixSegmentedScore))
                {
                    continue;
                }

                // The same acceptance rule as the short-token path, measured on the prefix only.
                var readabilityGain = ScoreTextReadabilityCached(prefixSegmented, readabilityCache) - ScoreTextReadabilityCached(prefix, readabilityCache);
                var segmentationGain = prefixSegmentedScore - prefixOriginalScore;
                var hasTrustedSegmentation = segmentationGain >= 8 || readabilityGain >= 5;
                if (!hasTrustedSegmentation)
                {
                    continue;
                }

                // The remainder past the prefix stays one unsplit word.
                segmented = prefixSegmented + " " + token.Substring(prefixCandidateLength);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the recursive search with a fresh memo and succeeds only when the best result has
        /// at least two words and differs from the token.
        /// </summary>
        private bool TrySegmentCipherTokenCore(
            string token,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache,
            out string segmented,
            out int segmentedScore)
        {
            // The split memo is new per call; the score and readability caches are shared with the
            // caller.
            var best = GetBestCipherSegmentation(
                token,
                new Dictionary<string, CipherSegmentationResult>(StringComparer.Ordinal),
                scoreCache,
                readabilityCache);

            segmented = best.Text;
            segmentedScore = best.Score;
            // WordCount 1 means the whole token scored best.
            return best.WordCount >= 2 && !string.Equals(segmented, token, StringComparison.Ordinal);
        }

        /// <summary>
        /// Memoized recursion: the best result for a token is either the whole token or, for each
        /// split point, the best left part plus the best right part minus a split penalty of 6,
        /// kept only when it beats the current best by the bonus margin.
        /// </summary>
        private CipherSegmentationResult GetBestCipherSegmentation(
            string token,
            Dictionary<string, CipherSegmentationResult> cache,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache)
        {
            if (cache.TryGetValue(token, out var cached))
            {
                return cached;
            }

            var wholeTokenScore = ScoreCipherTokenSegment(token, scoreCache, readabilityCache);
            // The whole token is the starting best, with one word.
            var best = new CipherSegmentationResult(token, wholeTokenScore, 1);

            // A split has to beat the current best by a margin; readable tokens demand a larger one.
            var wholeTokenBonus = ScoreTextReadabilityCached(token, readabilityCache) >= 7 ? 7 : 3;

            // Both sides of a split keep at least two letters, matching ScoreCipherTokenSegment's
            // minimum length.
            for (var index = 2; index <= token.Length - 2; index++)
            {
                // Splits leaving more than 18 letters on both sides are skipped to bound the
                // search. Example: length 40 skips split points 19–21.
                if (index > 18 && token.Length - index > 18)
                {
                    continue;
                }

                var left = token.Substring(0, index);
                var right = token.Substring(index);
                var leftBest = GetBestCipherSegmentation(left, cache, scoreCache, readabilityCache);
                var rightBest = GetBestCipherSegmentation(right, cache, scoreCache, readabilityCache);
                // A side scoring int.MinValue cannot be a word, so that split point is abandoned.
                if (leftBest.Score == int.MinValue || rightBest.Score == int.MinValue)
                {
                    continue;
                }

                // Each split costs a small penalty
                var split = leftBest.Score + rightBest.Score - 6;
                // The margin is 7 when the token itself reads well (score 7 or more), else 3, and
                // is measured against the running best, not only the whole token.
                if (split <= best.Score + wholeTokenBonus)
                {
                    continue;
                }

                best = new CipherSegmentationResult(
                    leftBest.Text + " " + rightBest.Text,
                    split,
                    leftBest.WordCount + rightBest.WordCount);
            }

            // Stored after the loop so later splits of longer tokens reuse this result.
            cache[token] = best;
            return best;
        }

        /// <summary>
        /// Immutable result of one segmentation: the spaced text, its total score and the number of
        /// pieces.
        /// </summary>
        private sealed class CipherSegmentationResult
        {
            public CipherSegmentationResult(string text, int score, int wordCount)
            {
                Text = text;
                Score = score;
                WordCount = wordCount;
            }

            public string Text { get; }
            public int Score { get; }
            public int WordCount { get; }
        }

        /// <summary>
        /// Scores how word-like one all-caps piece looks from length, vowel share, letter runs, Q
        /// usage, readability and the last letter; int.MinValue marks a piece that can never be a
        /// word and blocks any split containing it. Example: "WORLD" gets 8 for length, +2 vowel
        /// ratio, −2 single vowel, +7 readability, +1 transitions, +1 last letter = 17.
        /// </summary>
        private int ScoreCipherTokenSegment(
            string segment,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache)
        {
            if (scoreCache.TryGetValue(segment, out var cached))
            {
                return cached;
            }

            // Blank pieces, pieces under 2 letters and pieces over 220 letters are unusable.
            if (string.IsNullOrWhiteSpace(segment) || segment.Length < 2 || segment.Length > 220)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var readabilityScore = ScoreTextReadabilityCached(segment, readabilityCache);
            // Y counts as a vowel, so a piece with Y and no other vowel is still scored.
            var vowelCount = segment.Count(IsLikelyWordVowel);
            if (vowelCount == 0)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var maxConsonantRun = GetLongestLetterRun(segment, c => !IsLikelyWordVowel(c));
            // More than four consonants in a row rules the piece out; exactly four is only
            // penalised further down.
            if (maxConsonantRun > 4)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            // A two-letter piece needs a readability score above zero, which in practice means it
            // is in ScoreTextReadability's common-word list.
            if (segment.Length == 2 && readabilityScore == 0)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var lengthBonus = 0;
            // The bonus peaks at 7–8 letters with 10.
            switch (segment.Length)
            {
                case 2:
                    lengthBonus += 1;
                    break;
                case 3:
                    lengthBonus += 3;
                    break;
                case 4:
                    lengthBonus += 5;
                    break;
                case 5:
                    lengthBonus += 8;
                    break;
                case 6:
                    lengthBonus += 9;
                    break;
                case 7:
                    lengthBonus += 10;
                    break;
                case 8:
                    lengthBonus += 10;
                    break;
                case 9:
                    lengthBonus += 9;
                    break;
                case 10:
                    lengthBonus += 8;
                    break;
                case 11:
                    lengthBonus += 7;
                    break;
                case 12:
                    lengthBonus += 6;
                    break;
                default:
                    // Beyond 12 letters it is 6 − 2 × (length − 12), never below −8. Example: 14
                    // letters give 2, 19 or more give −8.
                    lengthBonus += Math.Max(-8, 6 - (segment.Length - 12) * 2);
                    break;
            }

            var vowelRatio = (double)vowelCount / segment.Length;
            // A vowel share of 25–65% earns +5, 15–80% earns +2, anything else costs 6.
            if (vowelRatio >= 0.25 && vowelRatio <= 0.65)
            {
                lengthBonus += 5;
            }
            else if (vowelRatio >= 0.15 && vowelRatio <= 0.8)
            {
                lengthBonus += 2;
            }
            else
            {
                lengthBonus -= 6;
            }

            var maxVowelRun = GetLongestLetterRun(segment, IsLikelyWordVowel);
            if (maxVowelRun >= 4)
            {
                lengthBonus -= 4;
            }

            // Four consonants in a row are allowed but cost 5.
            if (maxConsonantRun == 4)
            {
                lengthBonus -= 5;
            }

            // From five letters on, vowels only at the ends cost 4, and a single vowel costs 2
            // more.
            if (segment.Length >= 5 && !HasInteriorVowel(segment))
            {
                lengthBonus -= 4;
            }

            if (segment.Length >= 5 && vowelCount == 1)
            {
                lengthBonus -= 2;
            }

            // Q without a following U, including a trailing Q, costs 8.
            if (HasInvalidQSequence(segment))
            {
                lengthBonus -= 8;
            }

            // More than two leading consonants cost 4 and more than three trailing consonants cost
            // 3.
            var leadingConsonantRun = GetLeadingLetterRun(segment, c => !IsLikelyWordVowel(c));
            if (leadingConsonantRun > 2)
            {
                lengthBonus -= 4;
            }

            var trailingConsonantRun = GetTrailingLetterRun(segment, c => !IsLikelyWordVowel(c));
            if (trailingConsonantRun > 3)
            {
                lengthBonus -= 3;
            }

            // Readability adds at most 10 and vowel/consonant alternation at most 3, one point per
            // two transitions.
            lengthBonus += Math.Min(10, readabilityScore);
            lengthBonus += Math.Min(3, CountVowelConsonantTransitions(segment) / 2);

            var lastChar = segment[segment.Length - 1];
            // Ending in one of these letters adds 1.
            if ("AEIOUYNRSTLMD".IndexOf(lastChar) >= 0)
            {
                lengthBonus += 1;
            }

            // Every result, including unusable ones, is cached under the exact piece text.
            scoreCache[segment] = lengthBonus;
            return lengthBonus;
        }

        /// <summary>
        /// Memoizes ScoreTextReadability per exact text for one segmentation run.
        /// </summary>
        private int ScoreTextReadabilityCached(string text, Dictionary<string, int> readabilityCache)
        {
            if (readabilityCache.TryGetValue(text, out var cached))
            {
                return cached;
            }

            var score = ScoreTextReadability(text);
            readabilityCache[text] = score;
            return score;
        }

        /// <summary>
        /// Case-insensitive; Y is included with the usual five vowels.
        /// </summary>
        private bool IsLikelyWordVowel(char c)
        {
            switch (char.ToUpperInvariant(c))
            {
                case 'A':
                case 'E':
                case 'I':
                case 'O':
                case 'U':
                case 'Y':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Longest run of consecutive characters satisfying predicate; 0 for an empty string.
        /// </summary>
        private int GetLongestLetterRun(string text, Func<char, bool> predicate)
        {
            var maxRun = 0;
            var currentRun = 0;
            foreach (var c in text)
            {
                if (predicate(c))
                {
                    currentRun++;
                    if (currentRun > maxRun)
                    {
                        maxRun = currentRun;
                    }
                }
                else
                {
                    currentRun = 0;
                }
            }

            return maxRun;
        }

        /// <summary>
        /// Count of characters from the start satisfying predicate, stopping at the first that does
        /// not.
        /// </summary>
        private int GetLeadingLetterRun(string text, Func<char, bool> predicate)
        {
            var count = 0;
            foreach (var c in text)
            {
                if (!predicate(c))
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Same count taken from the end backwards.
        /// </summary>
        private int GetTrailingLetterRun(string text, Func<char, bool> predicate)
        {
            var count = 0;
            for (var index = text.Length - 1; index >= 0; index--)
            {
                if (!predicate(text[index]))
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Ignores the first and last characters, so "OBAO" has an interior vowel and "OBBO" does
        /// not.
        /// </summary>
        private bool HasInteriorVowel(string segment)
        {
            for (var index = 1; index < segment.Length - 1; index++)
            {
                if (IsLikelyWordVowel(segment[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any Q is last or followed by something other than U.
        /// </summary>
        private bool HasInvalidQSequence(string segment)
        {
            for (var index = 0; index < segment.Length; index++)
            {
                if (segment[index] != 'Q')
                {
                    continue;
                }

                if (index == segment.Length - 1 || segment[index + 1] != 'U')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts adjacent pairs where one is a vowel and the other is not, e.g. "WORLD" has 2.
        /// </summary>
        private int CountVowelConsonantTransitions(string segment)
        {
            var transitions = 0;
            for (var index = 1; index < segment.Length; index++)
            {
                if (IsLikelyWordVowel(segment[index]) != IsLikelyWordVowel(segment[index - 1]))
                {
                    transitions++;
                }
            }

            return transitions;
        }

        /// <summary>
        /// Keeps newline, CR and tab and drops every other control character.
        /// </summary>
        private string RemoveUnsupportedControlCharacters(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                switch (c)
                {
                    // Keep only control characters that meaningfully affect extracted text flow.
                    case '\n':
                    case '\r':
                    case '\t':
                        builder.Append(c);
                        break;
                    default:
                        if (!char.IsControl(c))
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Heuristic score: 2 per word of four or more letters, 5 per common word, minus 1 per
        /// single-letter word and 2 per replacement character. Example: "the big house" scores 2
        /// for "house" plus 5 for "the" = 7.
        /// </summary>
        private static int ScoreTextReadability(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            var words = Regex.Matches(text, @"\b[\p{L}]{2,}\b")
                .Cast<Match>()
                .Select(match => match.Value)
                .ToList();

            if (words.Count == 0)
            {
                return 0;
            }

            // Rebuilt on every call; matching ignores case.
            var commonWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "the", "and", "for", "with", "from", "that", "this", "press", "release",
                "hello", "world", "product", "cream", "hydration", "fire", "feuerwehr",
                "gesetz", "landtag", "application", "router", "control", "interface",
                "lorem", "ipsum", "nam", "quod", "dolor", "amet", "qui", "est", "et",
                "vel", "aut", "sed", "omnis", "perferendis", "und", "der", "die", "das",
                "mit", "auf", "von", "zur"
            };

            var longWordCount = words.Count(word => word.Length >= 4);
            var commonWordCount = words.Count(word => commonWords.Contains(word));
            // Single letters count against readability, so "d a t a" loses 4 points.
            var suspiciousFragmentCount = Regex.Matches(text, @"\b[\p{L}]\b").Count;
            var replacementCharCount = text.Count(c => c == '\uFFFD');

            // Scores can be negative for text made mostly of single letters or replacement
            // characters.
            return (longWordCount * 2) + (commonWordCount * 5) - suspiciousFragmentCount - (replacementCharCount * 2);
        }

        /// <summary>
        /// Detects Caesar cipher encoded text (shift +3) using shifted common words
        /// (e.g., "wkh" = "the", "lqj" = "ing"), shifted punctuation artifacts and letter frequencies.
        /// </summary>
        private bool IsCaesarEncoded(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 20) return false;

            // Common English words and fragments shifted by 3
            var caesarIndicators = new[]
            {
                "wkh",    // "the" shifted by 3
                "dqg",    // "and" shifted by 3
                "lqj",    // "ing" shifted by 3
                "wlrq",   // "tion" shifted by 3
                "lv",     // "is" shifted by 3
                "iru",    // "for" shifted by 3
                "zlwk",   // "with" shifted by 3
            };

            var count = 0;
            var total = 0;

            var lowerText = text.ToLowerInvariant();

            foreach (var indicator in caesarIndicators)
            {
                total++;
                if (lowerText.Contains(indicator)) count++;
            }

            // Digits and punctuation directly followed by uppercase runs are typical shift artifacts
            var digitPattern = new Regex(@"[0-9'\""\(\)][A-Z]{2,}");
            var cipherMatches = digitPattern.Matches(text);
            if (cipherMatches.Count >= 2) count += 2; // high confidence for digit-containing codes
            total += 2;

            // Statistical check: shifted text has unusually many H and W
            var totalLetters = text.Count(char.IsLetter);
            if (totalLetters > 50)
            {
                total += 2;
                var hUpper = text.Count(c => c == 'H' || c == 'h');
                var wUpper = text.Count(c => c == 'W' || c == 'w');
                if (hUpper > 0.1 * totalLetters) count++;
                if (wUpper > 0.07 * totalLetters) count++;
            }

            return total > 0 && (double)count / total >= 0.30;
        }

        /// <summary>
        /// Decodes Caesar cipher (simple shift) encoded text.
        /// Typically shift is 3 (D→A, E→B, ..., A→X, B→Y, C→Z).
        /// Also handles punctuation/digit shifts.
        /// </summary>
        private string DecodeCaesarCipher(string text, int shift = 3)
        {
            // Applies DecodeCaesarChar to every character, so the output has the same length as
            // the input.
            if (string.IsNullOrEmpty(text)) return text;

            var result = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                result.Append(DecodeCaesarChar(ch, shift));
            }
            return result.ToString();
        }

        /// <summary>
        /// Decodes a single character using Caesar cipher shift.
        /// Handles A-Z, a-z, and shifted punctuation/digit characters.
        /// </summary>
        private char DecodeCaesarChar(char c, int shift)
        {
            // Uppercase A-Z
            if (c >= 'A' && c <= 'Z')
            {
                // Example: 'D' gives (3 − 3 + 26) % 26 = 0, 'A'; 'A' gives 23, 'X'.
                return (char)(((c - 'A' - shift + 26) % 26) + 'A');
            }
            // Lowercase a-z
            if (c >= 'a' && c <= 'z')
            {
                return (char)(((c - 'a' - shift + 26) % 26) + 'a');
            }
            // Punctuation/digits that map back onto uppercase letters
            if (c >= 33 && c < 'A')
            {
                // Characters 33–64 move up 29 and are kept only if they land on A–Z. Example: '$'
                // (36) becomes 'A' and '0' (48) becomes 'M', so every digit turns into a letter;
                // '!' (33) would give '>' and stays '!'.
                var shifted = c + 29;
                if (shifted >= 'A' && shifted <= 'Z') return (char)shifted;
            }
            if (c >= '[' && c <= '`')
            {
                var shifted = c - 26 + ('a' - '[');
                if (shifted >= 'a' && shifted <= 'z') return (char)shifted;
            }
            // Other characters (spaces, newlines, symbols) - preserve unchanged
            return c;
        }

        /// <summary>
        /// Public variant taking any shift: letters wrap within their case and characters 33–64
        /// still move by a fixed 29. Shifts from 0 to 26 keep letters in the alphabet; a larger
        /// shift makes the modulo negative and gives non-letter characters.
        /// </summary>
        public static string DecodeCaesar(string text, int shift = 3)
        {
            if (string.IsNullOrEmpty(text)) return text;
            
            var result = new StringBuilder(text.Length);
            foreach (var ch in text)
            {
                if (ch >= 'A' && ch <= 'Z')
                    result.Append((char)(((ch - 'A' - shift + 26) % 26) + 'A'));
                else if (ch >= 'a' && ch <= 'z')
                    result.Append((char)(((ch - 'a' - shift + 26) % 26) + 'a'));
                else if (ch >= 33 && ch < 'A')
                {
                    // Punctuation/digits shifting
                    int shifted = ch + 29;
                    // Characters that do not land on A–Z are copied unchanged.
                    if (shifted >= 'A' && shifted <= 'Z') result.Append((char)shifted);
                    else result.Append(ch);
                }
                else
                    result.Append(ch);
            }
            return result.ToString();
        }

        /// <summary>
        /// Extracts literal value from PDF object content
        /// </summary>
        private string ExtractValue(string content, string key)
        {
            // Captures the first value after key: a name with its slash, a bare word or a
            // parenthesised literal. \w covers letters, digits and underscore only, so a name ends
            // at the first other character such as '-' or '+'.
            var regex = new Regex(Regex.Escape(key) + @"\s*(/?\w+|\([^)]*\))");
            var match = regex.Match(content);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Extracts integer value from PDF object content
        /// </summary>
        private int ExtractIntValue(string content, string key)
        {
            // Resolves "key n g R" to the integer held by the referenced object, then falls back
            // to a direct "key number"; returns -1 when neither is found.
            var regex = new Regex(Regex.Escape(key) + @"\s+(\d+)\s+(\d+)\s+R");
            var match = regex.Match(content);
            if (match.Success)
            {
                var objKey = match.Groups[1].Value + " " + match.Groups[2].Value;
                if (_objects.ContainsKey(objKey))
                {
                    var refObj = _objects[objKey];
                    // PDF Length references point to objects that usually contain just the integer literal.
                    var trimmedContent = refObj.Content.Trim();
                    // A referenced object is expected to hold only the number.
                    var numMatch = Regex.Match(trimmedContent, @"^(\d+)\s*$");
                    if (numMatch.Success)
                    {
                        if (int.TryParse(numMatch.Groups[1].Value, out int val))
                            return val;
                    }
                    // Fallback: try extracting digits anywhere in the content
                    var fallbackMatch = Regex.Match(refObj.Content, @"(\d+)");
                    if (fallbackMatch.Success)
                    {
                        if (int.TryParse(fallbackMatch.Groups[1].Value, out int val))
                            return val;
                    }
                }
            }
            
            // Direct form, e.g. "/Length 120" gives 120.
            var simpleRegex = new Regex(Regex.Escape(key) + @"\s+(\d+)");
            var simpleMatch = simpleRegex.Match(content);
            if (simpleMatch.Success && int.TryParse(simpleMatch.Groups[1].Value, out int simpleVal))
                return simpleVal;
            
            // -1 tells ExtractRawStreamFromBytes to search for "endstream" instead.
            return -1;
        }

        /// <summary>
        /// Extracts reference object number
        /// </summary>
        private string ExtractReference(string content, string key)
        {
            // Returns "n g" for an indirect reference or the raw bracketed text for an array
            // value, or null; only the first occurrence of key is examined.
            var regex = new Regex(Regex.Escape(key) + @"\s+(\d+)\s+(\d+)\s+R");
            var match = regex.Match(content);
            if (match.Success)
            {
                return match.Groups[1].Value + " " + match.Groups[2].Value;
            }
            
            // Example: "/Contents [4 0 R 5 0 R]" returns "[4 0 R 5 0 R]", which
            // ExtractReferencesFromArray then splits.
            var arrayRegex = new Regex(Regex.Escape(key) + @"\s*(\[[^\]]*\])");
            match = arrayRegex.Match(content);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            return null;
        }

        /// <summary>
        /// Extracts object references from an array
        /// </summary>
        private List<string> ExtractReferencesFromArray(string arrayContent)
        {
            // Every "n g R" inside the text becomes a "n g" key, in order; text without references
            // gives an empty list.
            var refs = new List<string>();
            var refRegex = new Regex(@"(\d+)\s+(\d+)\s+R");
            var matches = refRegex.Matches(arrayContent);
            
            foreach (Match match in matches)
            {
                refs.Add(match.Groups[1].Value + " " + match.Groups[2].Value);
            }
            
            return refs;
        }

        #region Helper Classes

        /// <summary>
        /// One indirect object as found by ParseObjects.
        /// </summary>
        private sealed class PdfObject
        {
            public int ObjectNumber { get; set; }
            public int GenerationNumber { get; set; }
            /// <summary>
            /// Body between the header and "endobj" after ASCII decoding, so bytes above 127 appear
            /// as '?'.
            /// </summary>
            public string Content { get; set; }
            /// <summary>
            /// Match index in the ASCII-decoded file text, which equals the byte offset since that
            /// decoding gives one char per byte.
            /// </summary>
            public int RawOffset { get; set; }
        }

        /// <summary>
        /// Style flags derived from a font name by substring tests.
        /// </summary>
        private sealed class FontInfo
        {
            public string BaseFontName { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsMonospace { get; set; }
        }

        /// <summary>
        /// One shown string with the style, size and position in effect when it was drawn.
        /// </summary>
        private sealed class TextRun
        {
            public string Text { get; set; }
            public float FontSize { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsMonospace { get; set; }
            /// <summary>
            /// Text-space coordinates from Tm and Td only; Y grows upward.
            /// </summary>
            public float X { get; set; }
            public float Y { get; set; }
            /// <summary>
            /// Both flags are set during extraction and read by ConvertToMarkdown to place line and
            /// paragraph breaks.
            /// </summary>
            public bool StartsNewParagraph { get; set; }
            public bool StartsNewLine { get; set; }
        }

        /// <summary>
        /// Information about detected document structure (lists, tables)
        /// </summary>
        private sealed class StructureInfo
        {
            /// <summary>Y -> list item metadata mapping for list detection</summary>
            public Dictionary<float, ListItemInfo> ListItems { get; set; } = new Dictionary<float, ListItemInfo>();
            
            /// <summary>Y -> cell contents for table detection</summary>
            public Dictionary<float, List<string>> TableRows { get; set; } = new Dictionary<float, List<string>>();
            
            /// <summary>Detected column X positions for tables</summary>
            public List<float> TableColumns { get; set; } = new List<float>();
        }

        /// <summary>
        /// Metadata about a list item for markdown conversion
        /// </summary>
        private sealed class ListItemInfo
        {
            /// <summary>
            /// 1-based nesting depth from the count of indent levels.
            /// </summary>
            public int Level { get; set; }
            public bool IsNumbered { get; set; }
            public string MarkerText { get; set; }
        }

        /// <summary>
        /// One line with two or more runs, considered as a possible table row.
        /// </summary>
        private sealed class TableRowCandidate
        {
            public float Y { get; set; }
            /// <summary>
            /// Parallel to Cells and in the same left-to-right order, rounded to whole units.
            /// </summary>
            public List<float> ColumnXs { get; set; }
            public List<string> Cells { get; set; }
        }

        #endregion
    }
}
