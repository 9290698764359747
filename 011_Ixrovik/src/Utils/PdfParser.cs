/*
 * Reads a PDF held in memory and turns it into plain text, markdown-like text or a list of
 * embedded images, by running regular expressions over an ISO-8859-1 view of the whole file. The
 * first extraction call fills shared tables: objects, font flags, ToUnicode maps and
 * resource-to-font names. It also works out Standard security handler decryption for files that
 * open with an empty user password, and later calls reuse all of this state. Text flows from page
 * content streams through decryption, filter decoding, show-operator matching and per-font
 * character mapping. It then either gets cleanup with optional Caesar-shift decoding and word
 * segmentation, or layout heuristics that emit headings, lists, one table and code spans. Image
 * extraction walks the page tree, matches Do invocations and inline BI/ID/EI images, and
 * re-encodes DCT, JPX and Flate streams as JPEG or PNG bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrovik.Utils
{
    /// <summary>
    /// Minimal PDF text/markdown extractor tailored for parser-agent needs.
    ///
    /// Notes:
    /// - Handles common text operators (Tj, TJ, ', ") and hex strings.
    /// - Optionally applies a simple Caesar-shift decoder (shift -3 by default).
    /// - Works for small/medium PDFs and basic formatting detection.
    /// </summary>
    public class PdfParser
    {
        /// <summary>
        /// IsPdf compares this against the first five bytes of the data, and every public
        /// extraction path returns an empty result when they differ.
        /// </summary>
        private static readonly byte[] PdfSignature = { 0x25, 0x50, 0x44, 0x46, 0x2D }; // %PDF-
        /// <summary>
        /// NormalizeJpeg2000Bytes searches for this box and cuts away anything before it, and
        /// LooksLikeJp2Container accepts data that starts with it.
        /// </summary>
        private static readonly byte[] Jpeg2000SignatureBox = { 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20, 0x0D, 0x0A, 0x87, 0x0A };
        /// <summary>
        /// Two-byte prefix that is tried only when the container signature is absent;
        /// LooksLikeJpeg2000Codestream accepts data that starts with it.
        /// </summary>
        private static readonly byte[] Jpeg2000CodestreamStart = { 0xFF, 0x4F };
        /// <summary>
        /// Fixed 32-byte padding used by PadPassword to fill a password out to 32 bytes and by
        /// ValidateStandardUserPassword as the input for the user-key check; its length must stay
        /// exactly 32 because PadPassword copies up to 32 bytes from it.
        /// </summary>
        private static readonly byte[] PasswordPadding = new byte[]
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41,
            0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80,
            0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };
        /// <summary>
        /// Case-insensitive word list behind every readability score. CountReadabilityCommonWords
        /// counts hits, ScoreTextReadability weights each hit by 5, and ContainsShiftedCommonWords
        /// looks for these words shifted by three letters. Adding or removing words changes which
        /// markdown is accepted and whether Caesar-decoded text wins.
        /// </summary>
        private static readonly HashSet<string> ReadabilityCommonWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "the", "and", "for", "with", "from", "that", "this", "press", "release", "hello", "world",
            "product", "cream", "hydration", "fire", "feuerwehr", "gesetz", "landtag", "application",
            "router", "control", "interface", "lorem", "ipsum", "nam", "quod", "dolor", "amet", "qui", "est",
            "et", "vel", "aut", "sed", "omnis", "perferendis", "sapiente", "dolorem", "impedit", "dicta",
            "voluptatem", "sequi", "sint", "magni", "molestias", "corporis", "aperiam", "autem", "excepturi",
            "und", "der", "die", "das", "mit", "auf", "von", "zur"
        };

        /// <summary>
        /// Whole file as bytes; every parsing step and raw stream read indexes into it, and nothing
        /// writes to it after construction.
        /// </summary>
        private readonly byte[] _data;
        /// <summary>
        /// Objects keyed by "number generation", e.g. "12 0". ParseObjects fills it once, and a
        /// later duplicate key overwrites an earlier one, so the last match in the file wins. Its
        /// count is also the done flag checked by EnsurePdfStateInitialized.
        /// </summary>
        private readonly Dictionary<string, PdfObject> _objects = new Dictionary<string, PdfObject>();
        /// <summary>
        /// Code-to-code-point maps, stored under the BaseFont name by ParseFonts and copied under
        /// page resource names such as F1 by ParseFontResourceMappings, because content streams
        /// name fonts by resource alias in Tf.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, int>> _toUnicodeMaps = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Encoding name per BaseFont; DecodeCharacter consults it only when the font name it
        /// receives is exactly such a key.
        /// </summary>
        private readonly Dictionary<string, string> _fontEncodings = new Dictionary<string, string>();
        /// <summary>
        /// Style flags stored twice per font object: under its BaseFont name and under "F" followed
        /// by its object number.
        /// </summary>
        private readonly Dictionary<string, FontInfo> _fontInfos = new Dictionary<string, FontInfo>();
        /// <summary>
        /// Resource alias to BaseFont name, used when a content stream's font alias has no
        /// ToUnicode map of its own.
        /// </summary>
        private readonly Dictionary<string, string> _fontResourceToBaseFont = new Dictionary<string, string>();
        /// <summary>
        /// Starts as None, meaning not encrypted, and is replaced by InitializeEncryption; stream
        /// decryption and image support checks both read it.
        /// </summary>
        private PdfEncryptionInfo _encryptionInfo = PdfEncryptionInfo.None;

        public PdfParser(byte[] pdfData)
        {
            // Keeps the caller's array reference without copying, so parsing, which happens lazily
            // on the first extraction call, sees the array as it is then. Null throws
            // ArgumentNullException.
            _data = pdfData ?? throw new ArgumentNullException(nameof(pdfData));
        }

        public PdfParser(Stream stream)
        {
            // Rejects null before any reading, so no partial data is ever stored.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            using (var ms = new MemoryStream())
            {
                // Seekable streams are read from the start whatever their current position;
                // non-seekable ones from where they are. The stream is not disposed here and stays
                // with the caller.
                if (stream.CanSeek) stream.Position = 0;
                stream.CopyTo(ms);
                _data = ms.ToArray();
            }
        }

        /// <summary>
        /// Extracts text with optional Caesar decoding. Pass null to auto-detect.
        /// </summary>
        public string ExtractText(bool? decodeCaesar = null)
        {
            // true and false pass straight through to ApplyCaesarDecoding, where true always
            // shifts letters back three places and false returns the text untouched.
            return ExtractContent(asMarkdown: false, forceCaesarDecode: decodeCaesar);
        }

        /// <summary>
        /// Extracts basic markdown-like output (headings/paragraphs + detected tables/lists).
        /// </summary>
        public string ExtractMarkdown(bool? decodeCaesar = null)
        {
            // Same Caesar choice as ExtractText, applied once to the finished markdown text.
            return ExtractContent(asMarkdown: true, forceCaesarDecode: decodeCaesar);
        }

        /// <summary>
        /// Chooses the better textual representation between markdown and plain text.
        /// Prefers markdown only when it preserves the underlying document content.
        /// </summary>
        public string ExtractPreferredText(bool? decodeCaesar = null)
        {
            // Both extractions run in full and share the parse done by the first, with the same
            // Caesar choice, so the comparison in ChoosePreferredText is like for like.
            var markdown = ExtractMarkdown(decodeCaesar);
            var plainText = ExtractText(decodeCaesar);
            return ChoosePreferredText(markdown, plainText);
        }

        /// <summary>
        /// One result per distinct image: XObject images are keyed by "number generation", inline
        /// images by "inline-page-sequence". When IsSupported is true, ImageBytes holds JPEG or PNG
        /// data with matching FileExtension and MimeType; otherwise SkipReason gives the reason and
        /// ImageBytes stays null.
        /// </summary>
        public sealed class PdfEmbeddedImage
        {
            public string ObjectReference { get; set; }
            public List<int> PageNumbers { get; set; }
            public List<string> ResourceNames { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int BitsPerComponent { get; set; }
            public string ColorSpace { get; set; }
            public string TerminalFilter { get; set; }
            public List<string> Filters { get; set; }
            public string FileExtension { get; set; }
            public string MimeType { get; set; }
            public byte[] ImageBytes { get; set; }
            /// <summary>
            /// Length of the still-encoded stream bytes; RawStreamHeaderHex holds up to their first
            /// eight bytes in BitConverter's dash-separated form, e.g. "AB-CD-EF".
            /// </summary>
            public int RawStreamLength { get; set; }
            public string RawStreamHeaderHex { get; set; }
            public bool IsSupported { get; set; }
            public string SkipReason { get; set; }
            /// <summary>
            /// Counts every Do invocation across pages, repeats on one page included; image objects
            /// found only by the final scan of all objects get 1.
            /// </summary>
            public int OccurrenceCount { get; set; }

            public PdfEmbeddedImage()
            {
                PageNumbers = new List<int>();
                ResourceNames = new List<string>();
                Filters = new List<string>();
            }
        }

        /// <summary>
        /// Walks pages in page-tree order and collects inline images plus the XObject images each
        /// page invokes. It then adds every remaining image object in the file so images never
        /// reached from a page are still listed. Results are sorted by first page number, with
        /// page-less images last, then ordinally by reference. Any exception yields an empty list.
        /// </summary>
        public List<PdfEmbeddedImage> ExtractEmbeddedImages()
        {
            // Same gate as text extraction: fewer than ten bytes or a missing signature means no
            // images and no parsing.
            if (_data == null || _data.Length < 10 || !IsPdf())
            {
                return new List<PdfEmbeddedImage>();
            }

            try
            {
                EnsurePdfStateInitialized();

                var imagesByReference = new Dictionary<string, PdfEmbeddedImage>(StringComparer.Ordinal);
                var orderedPages = GetOrderedPageObjects();
                // Passed by ref through every page so inline references stay unique across the
                // document, e.g. inline-1-1, inline-1-2, then inline-2-3 on the next page.
                var inlineImageSequence = 0;
                for (var pageIndex = 0; pageIndex < orderedPages.Count; pageIndex++)
                {
                    var page = orderedPages[pageIndex];
                    var pageNumber = pageIndex + 1;
                    var contentStreams = GetPageContentStreams(page);
                    var xObjectMap = GetPageXObjectMap(page);
                    var invokedImageNames = new List<string>();
                    foreach (var contentStream in contentStreams)
                    {
                        invokedImageNames.AddRange(ExtractInvokedXObjectNames(contentStream));
                        foreach (var inlineImage in ExtractInlineImages(contentStream, pageNumber, ref inlineImageSequence))
                        {
                            // Inline images are keyed by their synthetic reference, so they never
                            // merge with XObject entries.
                            imagesByReference[inlineImage.ObjectReference] = inlineImage;
                        }
                    }
                    // Pages without XObject resources contribute only their inline images.
                    if (xObjectMap.Count == 0)
                    {
                        continue;
                    }

                    // When no Do operator names anything, every XObject of the page is treated as
                    // used, in ordinal name order. This way images reachable only through
                    // resources still get page numbers.
                    if (invokedImageNames.Count == 0)
                    {
                        invokedImageNames.AddRange(xObjectMap.Keys.OrderBy(name => name, StringComparer.Ordinal));
                    }

                    foreach (var resourceName in invokedImageNames)
                    {
                        // Skips names absent from the page's resource map, references to objects
                        // that were not parsed, and XObjects whose dictionary does not mark them
                        // as images, such as forms.
                        if (!xObjectMap.TryGetValue(resourceName, out var objectReference) ||
                            !_objects.TryGetValue(objectReference, out var imageObject) ||
                            !IsImageObject(imageObject))
                        {
                            continue;
                        }

                        // Later invocations of the same object reuse its entry and only bump
                        // counts; decoding happens once per reference.
                        RecordImageOccurrence(GetOrCreateEmbeddedImage(imagesByReference, objectReference, imageObject), pageNumber, resourceName);
                    }
                }

                // Second pass over all image objects in object-number order, picking up those
                // never reached from a page.
                foreach (var imageObject in _objects.Values
                    .Where(IsImageObject)
                    .OrderBy(obj => obj.ObjectNumber)
                    .ThenBy(obj => obj.GenerationNumber))
                {
                    // Same key format the page pass uses, so images already recorded are
                    // recognised and skipped.
                    var objectReference = $"{imageObject.ObjectNumber} {imageObject.GenerationNumber}";
                    if (imagesByReference.ContainsKey(objectReference))
                    {
                        continue;
                    }

                    var embeddedImage = GetOrCreateEmbeddedImage(imagesByReference, objectReference, imageObject);
                    if (embeddedImage.OccurrenceCount == 0)
                    {
                        embeddedImage.OccurrenceCount = 1;
                    }
                }

                // Reference order is ordinal string order, so "10 0" sorts before "9 0" among
                // images on the same first page.
                return imagesByReference.Values
                    .OrderBy(image => image.PageNumbers.Count > 0 ? image.PageNumbers[0] : int.MaxValue)
                    .ThenBy(image => image.ObjectReference, StringComparer.Ordinal)
                    .ToList();
            }
            catch
            {
                return new List<PdfEmbeddedImage>();
            }
        }

        /// <summary>
        /// Markdown wins only when IsAcceptableMarkdown passes. Otherwise plain text is returned if
        /// it has any visible characters, then markdown if it has any, and an empty string when
        /// both are blank.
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

            if (!string.IsNullOrWhiteSpace(markdown))
            {
                return markdown;
            }

            return string.Empty;
        }

        /// <summary>
        /// Rejects run in order: markdown empty after stripping syntax, markdown much shorter than
        /// plain text, too many pipes or hashes, clearly lower readability, and too few of the
        /// plain text's key words kept. Empty plain text accepts any non-empty markdown.
        /// </summary>
        internal static bool IsAcceptableMarkdown(string markdown, string plainText)
        {
            var normalizedMarkdown = NormalizeForComparisonForValidation(markdown, stripMarkdownSyntax: true);
            if (string.IsNullOrWhiteSpace(normalizedMarkdown))
            {
                return false;
            }

            var normalizedPlainText = NormalizeForComparisonForValidation(plainText, stripMarkdownSyntax: false);
            if (string.IsNullOrWhiteSpace(normalizedPlainText))
            {
                return true;
            }

            // The length rule applies only from 80 normalized characters; e.g. plain text of 200
            // characters rejects markdown under 120.
            if (normalizedPlainText.Length >= 80 &&
                normalizedMarkdown.Length < normalizedPlainText.Length * 0.6)
            {
                return false;
            }

            if (ContainsSuspiciousMarkdownArtifacts(markdown, normalizedMarkdown))
            {
                return false;
            }

            var plainReadability = ScoreTextReadability(normalizedPlainText);
            var markdownReadability = ScoreTextReadability(normalizedMarkdown);
            // A margin of 5 tolerates small differences: plain 30 against markdown 25 rejects,
            // plain 29 against 25 does not.
            if (plainReadability >= markdownReadability + 5)
            {
                return false;
            }

            // Final check compares word content, so markdown that reorders text, such as a table
            // moved to the top, can still pass.
            return RetainsKeyTokens(normalizedMarkdown, normalizedPlainText);
        }

        /// <summary>
        /// Unifies CR LF and lone CR to LF, then collapses every whitespace run, newlines included,
        /// to one space and trims. Null or whitespace-only input gives an empty string.
        /// </summary>
        internal static string NormalizeForComparison(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text.Replace("\r\n", "\n").Replace('\r', '\n'), @"\s+", " ").Trim();
        }

        private static string NormalizeForComparisonForValidation(string text, bool stripMarkdownSyntax)
        {
            var normalized = NormalizeForComparison(text);
            if (string.IsNullOrEmpty(normalized) || !stripMarkdownSyntax)
            {
                return normalized;
            }

            // Backticks, asterisks, underscores, quote markers, hashes and pipes become spaces so
            // markup does not count as content.
            normalized = Regex.Replace(normalized, @"[`*_>#|]+", " ");
            // Removes numbered-list markers such as "1. ". It also removes digits followed by a
            // period inside sentences, e.g. "3.5" becomes " 5".
            normalized = Regex.Replace(normalized, @"\b\d+\.\s*", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            return normalized.Trim();
        }

        /// <summary>
        /// Takes up to 20 distinct words of four or more letters or digits from the baseline, in
        /// order of first appearance. The candidate must contain enough of them as case-insensitive
        /// substrings.
        /// </summary>
        private static bool RetainsKeyTokens(string candidate, string baseline)
        {
            var baselineTokens = Regex.Matches(baseline, @"\b[\p{L}\p{N}]{4,}\b")
                .Cast<Match>()
                .Select(match => match.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();

            if (baselineTokens.Count == 0)
            {
                return true;
            }

            var foundCount = baselineTokens.Count(token => candidate.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            // At least 70 percent of the tokens, rounded up, and never fewer than two; e.g. 20
            // tokens need 14 and 3 tokens need 3.
            var requiredCount = Math.Max(2, (int)Math.Ceiling(baselineTokens.Count * 0.7));
            return foundCount >= requiredCount;
        }

        /// <summary>
        /// Flags markdown when its raw pipe count exceeds one eighth of the stripped length, or its
        /// hash count exceeds one twentieth. E.g. with 160 stripped characters, 21 pipes or 9
        /// hashes reject it. Counts come from the raw markdown while the length comes from the
        /// stripped text.
        /// </summary>
        private static bool ContainsSuspiciousMarkdownArtifacts(string markdown, string normalizedMarkdown)
        {
            if (string.IsNullOrWhiteSpace(markdown) || string.IsNullOrWhiteSpace(normalizedMarkdown))
            {
                return false;
            }

            var pipeCount = markdown.Count(c => c == '|');
            var headingHashCount = markdown.Count(c => c == '#');
            var normalizedLength = Math.Max(1, normalizedMarkdown.Length);

            return pipeCount > normalizedLength / 8 ||
                   headingHashCount > normalizedLength / 20;
        }

        // ==================== Core extraction ====================

        private string ExtractContent(bool asMarkdown, bool? forceCaesarDecode = null)
        {
            // Returns empty before any parsing for under ten bytes or a missing signature.
            if (_data == null || _data.Length < 10) return string.Empty;
            if (!IsPdf()) return string.Empty;

            try
            {
                // Parsing happens here on first use, so both text modes and image extraction share
                // one parse.
                EnsurePdfStateInitialized();

                // Streams come in the order the object table enumerates page objects, not
                // page-tree order as in image extraction.
                var pageContents = GetPageContents();
                var resultText = string.Empty;

                if (asMarkdown)
                {
                    // Runs from all pages go into one list so font-size statistics and table
                    // detection see the whole document at once.
                    var allRuns = new List<TextRun>();
                    foreach (var content in pageContents)
                    {
                        var runs = ExtractFormattedTextFromContentStream(content);
                        allRuns.AddRange(runs);
                    }

                    var markdown = ConvertToMarkdown(allRuns);
                    // Caesar handling runs on the finished markdown text as a whole, after
                    // structure has been chosen.
                    resultText = ApplyCaesarDecoding(markdown, forceCaesarDecode);
                }
                else
                {
                    var sb = new StringBuilder();
                    foreach (var content in pageContents)
                    {
                        var text = ExtractTextFromContentStream(content);
                        // Pages that decode to nothing visible are skipped so they add no blank
                        // lines.
                        if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
                    }
                    var raw = sb.ToString();
                    resultText = CleanupExtractedText(raw, forceCaesarDecode);
                }

                return resultText;
            }
            catch
            {
                // Any exception in structured parsing falls back to scraping string literals from
                // the raw file, with the same Caesar choice.
                return FallbackTextExtraction(forceCaesarDecode);
            }
        }

        /// <summary>
        /// A non-empty object table is the done flag, so a file where no object header matches is
        /// re-scanned on every call. Objects must exist before the encryption dictionary can be
        /// looked up, and ParseObjects has already read the fonts before resource mappings copy
        /// their ToUnicode maps.
        /// </summary>
        private void EnsurePdfStateInitialized()
        {
            if (_objects.Count > 0)
            {
                return;
            }

            // Also runs ParseFonts at its end, before InitializeEncryption.
            ParseObjects();
            InitializeEncryption();
            ParseFontResourceMappings();
        }

        /// <summary>
        /// The signature must sit at offset zero; any bytes before it make the file rejected.
        /// </summary>
        private bool IsPdf()
        {
            if (_data.Length < PdfSignature.Length) return false;
            for (int i = 0; i < PdfSignature.Length; i++)
                if (_data[i] != PdfSignature[i]) return false;
            return true;
        }

        // ==================== PDF parsing ====================

        private void ParseObjects()
        {
            // ISO-8859-1 maps each byte to exactly one char, so regex match indices equal byte
            // offsets; RawOffset relies on that.
            var pdfText = Encoding.GetEncoding("ISO-8859-1").GetString(_data);
            // The lazy match stops at the first "endobj" after each header, so the content holds
            // the dictionary plus any stream bytes as characters.
            var objPattern = new Regex(@"(\d+)\s+(\d+)\s+obj\s*(.*?)\s*endobj", RegexOptions.Singleline);
            var matches = objPattern.Matches(pdfText);

            foreach (Match match in matches)
            {
                var objNum = match.Groups[1].Value;
                var genNum = match.Groups[2].Value;
                var content = match.Groups[3].Value;
                var key = objNum + " " + genNum;

                _objects[key] = new PdfObject
                {
                    ObjectNumber = int.Parse(objNum),
                    GenerationNumber = int.Parse(genNum),
                    Content = content,
                    RawOffset = match.Index
                };
            }

            // Fonts are read right after objects so their flags and ToUnicode maps exist before
            // any text is decoded.
            ParseFonts();
        }

        private void InitializeEncryption()
        {
            _encryptionInfo = TryCreateEncryptionInfo();
        }

        /// <summary>
        /// Returns None when no /Encrypt reference exists. Otherwise it returns Unsupported with a
        /// reason for each failure: unreadable dictionary, a handler other than Standard, missing
        /// /O, /U or /ID, bad key length, unreadable crypt filter, unsupported revision, or a user
        /// key that the empty password does not reproduce. Only the last, successful path sets
        /// CanDecrypt.
        /// </summary>
        private PdfEncryptionInfo TryCreateEncryptionInfo()
        {
            var pdfText = Encoding.GetEncoding("ISO-8859-1").GetString(_data);
            // Searches the whole file text, so the first "/Encrypt n g R" anywhere is used.
            var encryptRef = ExtractReference(pdfText, "/Encrypt");
            if (string.IsNullOrWhiteSpace(encryptRef))
            {
                return PdfEncryptionInfo.None;
            }

            if (!_objects.TryGetValue(encryptRef, out var encryptObj))
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF references an unreadable encryption dictionary.");
            }

            var encryptionContent = encryptObj.Content ?? string.Empty;
            var filter = Regex.IsMatch(encryptionContent, @"/Filter\s*/Standard\b", RegexOptions.IgnoreCase);
            if (!filter)
            {
                return PdfEncryptionInfo.Unsupported("Only Standard security handler PDFs are supported.");
            }

            var ownerKey = ExtractPdfStringBytes(encryptionContent, "/O");
            var userKey = ExtractPdfStringBytes(encryptionContent, "/U");
            // The first /ID string anywhere in the file feeds both key derivation and the user-key
            // check.
            var documentId = ExtractFirstDocumentId(pdfText);
            if (ownerKey == null || userKey == null || documentId == null)
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF is missing required Standard security metadata.");
            }

            // Missing /R, /V or /P read as -1 through ExtractIntValue; a revision of -1 later
            // makes ComputeStandardFileKey return null.
            var revision = ExtractIntValue(encryptionContent, "/R");
            var version = ExtractIntValue(encryptionContent, "/V");
            var permissions = ExtractIntValue(encryptionContent, "/P");
            // Metadata counts as encrypted unless the dictionary says "/EncryptMetadata false";
            // the flag changes the key only from revision 4.
            var encryptMetadata = !Regex.IsMatch(encryptionContent, @"/EncryptMetadata\s+false\b", RegexOptions.IgnoreCase);
            var keyLength = GetEncryptionKeyLengthBytes(encryptionContent, revision);
            // Versions below 4 always resolve to "/V2" (RC4); from version 4 the names in /StmF
            // and /StrF are resolved through /CF.
            var streamMethod = ResolveCryptFilterMethod(encryptionContent, "/StmF", version);
            var stringMethod = ResolveCryptFilterMethod(encryptionContent, "/StrF", version);

            if (keyLength <= 0)
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF declares an invalid encryption key length.");
            }

            if (string.IsNullOrWhiteSpace(streamMethod) || string.IsNullOrWhiteSpace(stringMethod))
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF uses an unreadable crypt filter definition.");
            }

            // Derives the key for the empty user password only; no other password is ever tried.
            var fileKey = ComputeStandardFileKey(ownerKey, permissions, documentId, revision, keyLength, encryptMetadata);
            if (fileKey == null)
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF uses an unsupported Standard security revision.");
            }

            // A mismatch means the file needs a real password, so it is reported as unsupported
            // and streams stay encrypted.
            if (!ValidateStandardUserPassword(fileKey, userKey, documentId, revision))
            {
                return PdfEncryptionInfo.Unsupported("Encrypted PDF requires a password and cannot be opened anonymously.");
            }

            return new PdfEncryptionInfo
            {
                IsEncrypted = true,
                CanDecrypt = true,
                FileKey = fileKey,
                StreamCryptMethod = streamMethod,
                StringCryptMethod = stringMethod
            };
        }

        /// <summary>
        /// Revision 2 always uses 5 bytes. Otherwise /Length is read: missing gives 16 bytes,
        /// values up to 32 are taken as already in bytes, and larger values are bits divided by 8
        /// and clamped to 5..32. E.g. 128 gives 16 and 40 gives 5.
        /// </summary>
        private static int GetEncryptionKeyLengthBytes(string encryptionContent, int revision)
        {
            if (revision == 2)
            {
                return 5;
            }

            var keyLengthBits = ExtractIntegerLiteral(encryptionContent, "/Length");
            if (keyLengthBits <= 0)
            {
                return 16;
            }

            if (keyLengthBits <= 32)
            {
                return keyLengthBits;
            }

            return Math.Max(5, Math.Min(32, keyLengthBits / 8));
        }

        /// <summary>
        /// From version 4, a missing filter name means "/Identity", that is no decryption. A named
        /// filter is looked up inside /CF and its /CFM method returned, with "/V2" as the default.
        /// It returns null when /CF or the named entry cannot be read, which the caller reports as
        /// unsupported.
        /// </summary>
        private static string ResolveCryptFilterMethod(string encryptionContent, string key, int version)
        {
            if (version < 4)
            {
                return "/V2";
            }

            var filterName = ExtractNameToken(encryptionContent, key);
            if (string.IsNullOrWhiteSpace(filterName))
            {
                return "/Identity";
            }

            if (string.Equals(filterName, "/Identity", StringComparison.OrdinalIgnoreCase))
            {
                return filterName;
            }

            var cfContent = ExtractDictionaryAfterKey(encryptionContent, "/CF");
            if (string.IsNullOrWhiteSpace(cfContent))
            {
                return null;
            }

            var namedDictionary = ExtractNamedDictionary(cfContent, filterName);
            if (string.IsNullOrWhiteSpace(namedDictionary))
            {
                return null;
            }

            var cryptMethod = ExtractNameToken(namedDictionary, "/CFM");
            if (!string.IsNullOrWhiteSpace(cryptMethod))
            {
                return cryptMethod;
            }

            return "/V2";
        }

        /// <summary>
        /// Any object whose text contains "/Type /Font" or "/Type/Font" is handled as a font. Fonts
        /// that share one BaseFont name overwrite each other's flags, encoding and ToUnicode map.
        /// </summary>
        private void ParseFonts()
        {
            foreach (var obj in _objects.Values)
            {
                if (!(obj.Content.Contains("/Type /Font") || obj.Content.Contains("/Type/Font"))) continue;

                // A font without /BaseFont is named after its object number, e.g. "F12"; a
                // BaseFont keeps its leading slash, e.g. "/Helvetica".
                var baseFontName = ExtractValue(obj.Content, "/BaseFont") ?? $"F{obj.ObjectNumber}";
                var fontKey = $"F{obj.ObjectNumber}";

                var encoding = ExtractValue(obj.Content, "/Encoding");
                if (!string.IsNullOrEmpty(encoding))
                    _fontEncodings[baseFontName] = encoding;

                var fontInfo = new FontInfo
                {
                    BaseFontName = baseFontName,
                    IsBold = IsBoldFont(baseFontName),
                    IsItalic = IsItalicFont(baseFontName),
                    IsMonospace = IsMonospaceFont(baseFontName)
                };
                _fontInfos[baseFontName] = fontInfo;
                _fontInfos[fontKey] = fontInfo;

                // The ToUnicode stream goes through ExtractStreamData, is read as ASCII, and is
                // kept only when at least one mapping parsed.
                var toUnicodeRef = ExtractReference(obj.Content, "/ToUnicode");
                if (!string.IsNullOrEmpty(toUnicodeRef) && _objects.ContainsKey(toUnicodeRef))
                {
                    var cmapObj = _objects[toUnicodeRef];
                    var cmapData = ExtractStreamData(cmapObj);
                    if (cmapData != null)
                    {
                        var cmapContent = Encoding.ASCII.GetString(cmapData);
                        var map = ParseToUnicodeCMap(cmapContent);
                        if (map.Count > 0)
                            _toUnicodeMaps[baseFontName] = map;
                    }
                }
            }
        }

        /// <summary>
        /// Substring test on the lower-cased name; e.g. "Helvetica-Bold", "Arial-Black" and any
        /// name ending in "bd" count as bold.
        /// </summary>
        private bool IsBoldFont(string fontName)
        {
            if (string.IsNullOrEmpty(fontName)) return false;
            var name = fontName.ToLowerInvariant();
            return name.Contains("bold") || name.Contains("-bd") || name.Contains("_bd") ||
                   name.EndsWith("bd") || name.Contains("black") || name.Contains("heavy") ||
                   name.Contains("semibold") || name.Contains("demibold");
        }

        /// <summary>
        /// Substring test; e.g. "Times-Italic", "Helvetica-Oblique" and any name ending in "it"
        /// count as italic.
        /// </summary>
        private bool IsItalicFont(string fontName)
        {
            if (string.IsNullOrEmpty(fontName)) return false;
            var name = fontName.ToLowerInvariant();
            return name.Contains("italic") || name.Contains("oblique") || name.Contains("-it") ||
                   name.Contains("_it") || name.EndsWith("it");
        }

        /// <summary>
        /// A match makes ConvertToMarkdown render the run as a backtick span or a fenced block.
        /// </summary>
        private bool IsMonospaceFont(string fontName)
        {
            if (string.IsNullOrEmpty(fontName)) return false;
            var name = fontName.ToLowerInvariant();
            return name.Contains("mono") || name.Contains("courier") || name.Contains("consolas") ||
                   name.Contains("menlo") || name.Contains("fixed") || name.Contains("code");
        }

        /// <summary>
        /// For every object with /Resources, indirect or inline, finds its /Font dictionary, inline
        /// or indirect, and reads each "name n g R" entry. The resource name maps to the referenced
        /// font's BaseFont, and that BaseFont's ToUnicode map is stored under the name unless it
        /// already has one. Names are global, so when two pages use F1 for different fonts the last
        /// object scanned decides.
        /// </summary>
        private void ParseFontResourceMappings()
        {
            foreach (var obj in _objects.Values)
            {
                string resourcesContent = null;

                if (obj.Content.Contains("/Resources"))
                {
                    var resourcesRef = ExtractReference(obj.Content, "/Resources");
                    if (!string.IsNullOrEmpty(resourcesRef) && _objects.ContainsKey(resourcesRef))
                        resourcesContent = _objects[resourcesRef].Content;
                    else
                    {
                        // The inline form is wrapped back in "<<" and ">>" so the /Font search
                        // sees the same shape as an indirect resources object.
                        var resourcesMatch = Regex.Match(obj.Content, @"/Resources\s*<<(.*?)>>", RegexOptions.Singleline);
                        if (resourcesMatch.Success)
                            resourcesContent = "<<" + resourcesMatch.Groups[1].Value + ">>";
                    }
                }

                if (!string.IsNullOrEmpty(resourcesContent))
                {
                    var fontDictMatch = Regex.Match(resourcesContent, @"/Font\s*<<(.*?)>>", RegexOptions.Singleline);
                    if (!fontDictMatch.Success)
                    {
                        var fontRef = ExtractReference(resourcesContent, "/Font");
                        if (!string.IsNullOrEmpty(fontRef) && _objects.ContainsKey(fontRef))
                            fontDictMatch = Regex.Match(_objects[fontRef].Content, @"<<(.*?)>>", RegexOptions.Singleline);
                    }

                    if (fontDictMatch.Success)
                    {
                        var fontDict = fontDictMatch.Groups[1].Value;
                        // \w+ limits resource names to letters, digits and underscore.
                        var refPattern = new Regex(@"/(\w+)\s+(\d+)\s+(\d+)\s+R");
                        foreach (Match refMatch in refPattern.Matches(fontDict))
                        {
                            var fontResourceName = refMatch.Groups[1].Value;
                            var objNum = refMatch.Groups[2].Value;
                            var genNum = refMatch.Groups[3].Value;
                            var fontObjRef = objNum + " " + genNum;

                            if (_objects.ContainsKey(fontObjRef))
                            {
                                var fontObj = _objects[fontObjRef];
                                var baseFont = ExtractValue(fontObj.Content, "/BaseFont");
                                if (!string.IsNullOrEmpty(baseFont))
                                {
                                    _fontResourceToBaseFont[fontResourceName] = baseFont;
                                    // Copies the map reference rather than the map, so alias and
                                    // BaseFont share one dictionary.
                                    if (_toUnicodeMaps.ContainsKey(baseFont) && !_toUnicodeMaps.ContainsKey(fontResourceName))
                                        _toUnicodeMaps[fontResourceName] = _toUnicodeMaps[baseFont];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects decoded content streams of leaf page objects. When no page yields a stream, it
        /// falls back to any stream object whose decoded bytes contain BT, ET and a show operator.
        /// </summary>
        private List<byte[]> GetPageContents()
        {
            var contents = new List<byte[]>();

            foreach (var obj in _objects.Values)
            {
                if (!(obj.Content.Contains("/Type /Page") || obj.Content.Contains("/Type/Page"))) continue;
                // "/Type /Pages" also contains the page marker, so /Kids is what separates tree
                // nodes from leaf pages.
                if (obj.Content.Contains("/Kids")) continue;

                var contentRef = ExtractReference(obj.Content, "/Contents");
                if (string.IsNullOrEmpty(contentRef)) continue;

                // An array value from ExtractReference keeps its brackets, so a leading "[" marks
                // several content streams, read in array order.
                if (contentRef.StartsWith("["))
                {
                    var refs = ExtractReferencesFromArray(contentRef);
                    foreach (var cRef in refs)
                    {
                        if (_objects.ContainsKey(cRef))
                        {
                            var streamData = ExtractStreamData(_objects[cRef]);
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

            // Fallback used only when no page produced any stream, e.g. when pages carry no
            // /Contents reference the parser understands.
            if (contents.Count == 0)
            {
                foreach (var obj in _objects.Values)
                {
                    if (!obj.Content.Contains("stream")) continue;
                    if (!(obj.Content.Contains("BT") || obj.Content.Contains("/Length"))) continue;

                    var streamData = ExtractStreamData(obj);
                    if (streamData != null && ContainsTextOperators(streamData))
                    {
                        contents.Add(streamData);
                        TrackContentStream(streamData);
                    }
                }
            }

            return contents;
        }

        /// <summary>
        /// Walks the page tree depth-first from the first catalog's /Pages reference, which gives
        /// reading order. When that yields nothing, leaf page objects are returned sorted by object
        /// and generation number.
        /// </summary>
        private List<PdfObject> GetOrderedPageObjects()
        {
            var orderedPages = new List<PdfObject>();
            var visited = new HashSet<string>(StringComparer.Ordinal);

            var catalog = _objects.Values.FirstOrDefault(obj =>
                obj.Content.Contains("/Type /Catalog") || obj.Content.Contains("/Type/Catalog"));
            if (catalog != null)
            {
                var pagesRef = ExtractReference(catalog.Content, "/Pages");
                if (!string.IsNullOrEmpty(pagesRef))
                {
                    CollectPageObjects(pagesRef, visited, orderedPages);
                }
            }

            if (orderedPages.Count > 0)
            {
                return orderedPages;
            }

            return _objects.Values
                .Where(obj => (obj.Content.Contains("/Type /Page") || obj.Content.Contains("/Type/Page")) &&
                              !obj.Content.Contains("/Kids"))
                .OrderBy(obj => obj.ObjectNumber)
                .ThenBy(obj => obj.GenerationNumber)
                .ToList();
        }

        /// <summary>
        /// Recursive walk: a leaf page is appended, and a node with an inline /Kids array recurses
        /// into each kid in array order.
        /// </summary>
        private void CollectPageObjects(string objectReference, HashSet<string> visited, List<PdfObject> orderedPages)
        {
            if (string.IsNullOrWhiteSpace(objectReference) || visited.Contains(objectReference))
            {
                return;
            }

            // Marked before lookup so cycles and repeated kids end at once and a missing object is
            // not retried.
            visited.Add(objectReference);

            if (!_objects.TryGetValue(objectReference, out var obj))
            {
                return;
            }

            var isPage = (obj.Content.Contains("/Type /Page") || obj.Content.Contains("/Type/Page")) &&
                         !obj.Content.Contains("/Kids");
            if (isPage)
            {
                orderedPages.Add(obj);
                return;
            }

            var kidsValue = ExtractReference(obj.Content, "/Kids");
            if (string.IsNullOrWhiteSpace(kidsValue) || !kidsValue.StartsWith("[", StringComparison.Ordinal))
            {
                return;
            }

            var kidReferences = ExtractReferencesFromArray(kidsValue);
            foreach (var kidRef in kidReferences)
            {
                CollectPageObjects(kidRef, visited, orderedPages);
            }
        }

        /// <summary>
        /// Maps the page's XObject resource names to "n g" references, using an inline /XObject
        /// dictionary first and an indirect one otherwise. The first entry for a name wins.
        /// </summary>
        private Dictionary<string, string> GetPageXObjectMap(PdfObject page)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var resourcesContent = GetResourcesContent(page);
            if (string.IsNullOrWhiteSpace(resourcesContent))
            {
                return map;
            }

            string xObjectContent = null;
            var xObjectDictMatch = Regex.Match(resourcesContent, @"/XObject\s*<<(.*?)>>", RegexOptions.Singleline);
            if (xObjectDictMatch.Success)
            {
                xObjectContent = xObjectDictMatch.Groups[1].Value;
            }
            else
            {
                var xObjectRef = ExtractReference(resourcesContent, "/XObject");
                if (!string.IsNullOrWhiteSpace(xObjectRef) && _objects.ContainsKey(xObjectRef))
                {
                    var nestedDictMatch = Regex.Match(_objects[xObjectRef].Content, @"<<(.*?)>>", RegexOptions.Singleline);
                    if (nestedDictMatch.Success)
                    {
                        xObjectContent = nestedDictMatch.Groups[1].Value;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(xObjectContent))
            {
                return map;
            }

            // Names may hold any character except whitespace and PDF delimiters, so "Im1" or "X-0"
            // match.
            var refPattern = new Regex(@"/([^\s/<>[\]()]+)\s+(\d+)\s+(\d+)\s+R");
            foreach (Match refMatch in refPattern.Matches(xObjectContent))
            {
                var resourceName = refMatch.Groups[1].Value;
                var objectReference = refMatch.Groups[2].Value + " " + refMatch.Groups[3].Value;
                if (!map.ContainsKey(resourceName))
                {
                    map[resourceName] = objectReference;
                }
            }

            return map;
        }

        /// <summary>
        /// An indirect /Resources reference wins; the inline form is rewrapped in angle brackets.
        /// Null or empty objects, or objects without the key, give null.
        /// </summary>
        private string GetResourcesContent(PdfObject obj)
        {
            if (obj == null || string.IsNullOrEmpty(obj.Content) || !obj.Content.Contains("/Resources"))
            {
                return null;
            }

            var resourcesRef = ExtractReference(obj.Content, "/Resources");
            if (!string.IsNullOrWhiteSpace(resourcesRef) && _objects.ContainsKey(resourcesRef))
            {
                return _objects[resourcesRef].Content;
            }

            var resourcesMatch = Regex.Match(obj.Content, @"/Resources\s*<<(.*?)>>", RegexOptions.Singleline);
            if (resourcesMatch.Success)
            {
                return "<<" + resourcesMatch.Groups[1].Value + ">>";
            }

            return null;
        }

        /// <summary>
        /// Same resolution as GetPageContents for one page, without the scan of all stream objects,
        /// returning decoded streams in /Contents order.
        /// </summary>
        private List<byte[]> GetPageContentStreams(PdfObject page)
        {
            var streams = new List<byte[]>();
            if (page == null)
            {
                return streams;
            }

            var contentRef = ExtractReference(page.Content, "/Contents");
            if (string.IsNullOrWhiteSpace(contentRef))
            {
                return streams;
            }

            if (contentRef.StartsWith("[", StringComparison.Ordinal))
            {
                foreach (var refValue in ExtractReferencesFromArray(contentRef))
                {
                    if (_objects.TryGetValue(refValue, out var streamObj))
                    {
                        var streamData = ExtractStreamData(streamObj);
                        if (streamData != null)
                        {
                            streams.Add(streamData);
                        }
                    }
                }
            }
            else if (_objects.TryGetValue(contentRef, out var singleStreamObj))
            {
                var streamData = ExtractStreamData(singleStreamObj);
                if (streamData != null)
                {
                    streams.Add(streamData);
                }
            }

            return streams;
        }

        /// <summary>
        /// Every "/Name Do" in order, repeats included, so each invocation counts as one
        /// occurrence.
        /// </summary>
        private List<string> ExtractInvokedXObjectNames(byte[] streamData)
        {
            var names = new List<string>();
            if (streamData == null || streamData.Length == 0)
            {
                return names;
            }

            var content = Encoding.ASCII.GetString(streamData);
            var invokePattern = new Regex(@"/([^\s/<>[\]()]+)\s+Do");
            foreach (Match match in invokePattern.Matches(content))
            {
                names.Add(match.Groups[1].Value);
            }

            return names;
        }

        /// <summary>
        /// Decoding runs once per reference; later calls return the cached entry.
        /// </summary>
        private PdfEmbeddedImage GetOrCreateEmbeddedImage(Dictionary<string, PdfEmbeddedImage> imagesByReference, string objectReference, PdfObject imageObject)
        {
            if (imagesByReference.TryGetValue(objectReference, out var existing))
            {
                return existing;
            }

            var created = BuildEmbeddedImage(objectReference, imageObject);
            imagesByReference[objectReference] = created;
            return created;
        }

        /// <summary>
        /// Metadata is filled from the image dictionary first, so even unsupported images report
        /// size, colour space, filters and raw header bytes. Support is checked next, then the
        /// stream is decoded through ExtractStreamData and TryMaterializeImageData.
        /// </summary>
        private PdfEmbeddedImage BuildEmbeddedImage(string objectReference, PdfObject imageObject)
        {
            var filters = ExtractFilters(imageObject.Content);
            // The last filter in the chain decides the output format; earlier ones are encoding
            // layers around it.
            var terminalFilter = filters.Count > 0 ? filters[filters.Count - 1] : null;
            var rawStreamBytes = ExtractRawStreamData(imageObject);

            var image = new PdfEmbeddedImage
            {
                ObjectReference = objectReference,
                Width = ExtractIntValue(imageObject.Content, "/Width"),
                Height = ExtractIntValue(imageObject.Content, "/Height"),
                BitsPerComponent = ExtractIntValue(imageObject.Content, "/BitsPerComponent"),
                ColorSpace = ExtractColorSpaceName(imageObject.Content),
                TerminalFilter = terminalFilter,
                Filters = new List<string>(filters),
                RawStreamLength = rawStreamBytes?.Length ?? 0,
                RawStreamHeaderHex = rawStreamBytes != null ? BitConverter.ToString(rawStreamBytes.Take(8).ToArray()) : null,
                PageNumbers = new List<int>(),
                ResourceNames = new List<string>()
            };

            // Exceptions become a SkipReason here, so one bad image never aborts the whole
            // extraction.
            try
            {
                var unsupportedReason = GetUnsupportedImageReason(imageObject.Content, filters);
                if (!string.IsNullOrWhiteSpace(unsupportedReason))
                {
                    image.IsSupported = false;
                    image.SkipReason = unsupportedReason;
                    return image;
                }

                if (!TryMaterializeImageData(imageObject.Content, filters, imageObject, out var imageBytes, out var extension, out var mimeType, out var error))
                {
                    image.IsSupported = false;
                    image.SkipReason = error;
                    return image;
                }

                image.IsSupported = true;
                image.FileExtension = extension;
                image.MimeType = mimeType;
                image.ImageBytes = imageBytes;
                return image;
            }
            catch (Exception ex)
            {
                image.IsSupported = false;
                image.SkipReason = "Image stream could not be materialized: " + ex.Message;
                return image;
            }
        }

        /// <summary>
        /// A text test for the image subtype marker in the object's dictionary.
        /// </summary>
        private static bool IsImageObject(PdfObject obj)
        {
            return obj != null &&
                   !string.IsNullOrEmpty(obj.Content) &&
                   (obj.Content.Contains("/Subtype /Image") || obj.Content.Contains("/Subtype/Image"));
        }

        /// <summary>
        /// The count grows on every call, while page numbers and resource names are added once
        /// each, in first-seen order.
        /// </summary>
        private static void RecordImageOccurrence(PdfEmbeddedImage image, int pageNumber, string resourceName)
        {
            if (image == null)
            {
                return;
            }

            image.OccurrenceCount++;
            if (pageNumber > 0 && !image.PageNumbers.Contains(pageNumber))
            {
                image.PageNumbers.Add(pageNumber);
            }

            if (!string.IsNullOrWhiteSpace(resourceName) && !image.ResourceNames.Contains(resourceName))
            {
                image.ResourceNames.Add(resourceName);
            }
        }

        /// <summary>
        /// Scans for BI, ID and EI in turn. The bytes between BI and ID form the image dictionary,
        /// one whitespace byte (or CR LF) after ID is skipped, and data runs up to the whitespace
        /// before EI. An unmatched BI or ID, or a missing EI, ends the scan for the rest of the
        /// stream.
        /// </summary>
        private List<PdfEmbeddedImage> ExtractInlineImages(byte[] contentStream, int pageNumber, ref int inlineImageSequence)
        {
            var images = new List<PdfEmbeddedImage>();
            if (contentStream == null || contentStream.Length == 0)
            {
                return images;
            }

            var searchStart = 0;
            while (searchStart < contentStream.Length - 1)
            {
                var beginIndex = FindOperatorToken(contentStream, "BI", searchStart, requireTrailingWhitespace: true);
                if (beginIndex < 0)
                {
                    break;
                }

                var dataStartToken = FindOperatorToken(contentStream, "ID", beginIndex + 2, requireTrailingWhitespace: true);
                if (dataStartToken < 0)
                {
                    break;
                }

                var dictionaryStart = beginIndex + 2;
                // ID right after BI means an empty dictionary; no image is produced and the scan
                // resumes after ID.
                var dictionaryLength = dataStartToken - dictionaryStart;
                if (dictionaryLength <= 0)
                {
                    searchStart = dataStartToken + 2;
                    continue;
                }

                // ISO-8859-1 keeps one char per byte so the abbreviation rewriting sees the
                // dictionary bytes unchanged.
                var dictionaryBytes = contentStream.Skip(dictionaryStart).Take(dictionaryLength).ToArray();
                var objectContent = NormalizeInlineImageDictionary(Encoding.GetEncoding("ISO-8859-1").GetString(dictionaryBytes));

                var inlineDataStart = dataStartToken + 2;
                // Exactly one whitespace byte, or a CR LF pair, separates ID from the data; e.g.
                // "ID\r\n" starts the data two bytes after ID.
                if (inlineDataStart < contentStream.Length && IsInlineImageWhitespace(contentStream[inlineDataStart]))
                {
                    if (contentStream[inlineDataStart] == '\r' &&
                        inlineDataStart + 1 < contentStream.Length &&
                        contentStream[inlineDataStart + 1] == '\n')
                    {
                        inlineDataStart += 2;
                    }
                    else
                    {
                        inlineDataStart += 1;
                    }
                }

                // The index returned is the whitespace byte before EI and is the exclusive end of
                // the data; e.g. data at 100 and " EI" at 150 gives end 150 and 50 raw bytes.
                var endIndex = FindInlineImageEnd(contentStream, inlineDataStart);
                if (endIndex < 0)
                {
                    break;
                }

                var rawLength = endIndex - inlineDataStart;
                var rawBytes = new byte[Math.Max(0, rawLength)];
                Array.Copy(contentStream, inlineDataStart, rawBytes, 0, rawBytes.Length);

                images.Add(BuildInlineEmbeddedImage(objectContent, rawBytes, pageNumber, ++inlineImageSequence));
                // endIndex + 2 lands on the "I" of EI, past this image.
                searchStart = endIndex + 2;
            }

            return images;
        }

        /// <summary>
        /// Same flow as BuildEmbeddedImage, but the bytes come straight from the content stream:
        /// its filters run through DecompressStream here with no decryption step. The entry starts
        /// with its page and a count of 1.
        /// </summary>
        private PdfEmbeddedImage BuildInlineEmbeddedImage(string objectContent, byte[] rawInlineBytes, int pageNumber, int inlineImageSequence)
        {
            var filters = ExtractFilters(objectContent);
            var terminalFilter = filters.Count > 0 ? filters[filters.Count - 1] : null;
            // E.g. the seventh inline image in the document, found on page 3, becomes
            // "inline-3-7".
            var reference = $"inline-{pageNumber}-{inlineImageSequence}";

            var image = new PdfEmbeddedImage
            {
                ObjectReference = reference,
                Width = ExtractIntValue(objectContent, "/Width"),
                Height = ExtractIntValue(objectContent, "/Height"),
                BitsPerComponent = ExtractIntValue(objectContent, "/BitsPerComponent"),
                ColorSpace = ExtractColorSpaceName(objectContent),
                TerminalFilter = terminalFilter,
                Filters = new List<string>(filters),
                RawStreamLength = rawInlineBytes?.Length ?? 0,
                RawStreamHeaderHex = rawInlineBytes != null ? BitConverter.ToString(rawInlineBytes.Take(8).ToArray()) : null,
                PageNumbers = new List<int> { pageNumber },
                ResourceNames = new List<string>(),
                OccurrenceCount = 1
            };

            try
            {
                var unsupportedReason = GetUnsupportedImageReason(objectContent, filters);
                if (!string.IsNullOrWhiteSpace(unsupportedReason))
                {
                    image.IsSupported = false;
                    image.SkipReason = unsupportedReason;
                    return image;
                }

                // DecompressStream stops at DCT and passes JPX through, so those bytes reach
                // materialization still in their image format.
                var decodedBytes = DecompressStream(rawInlineBytes, objectContent);
                if (!TryMaterializeImageData(objectContent, filters, decodedBytes, out var imageBytes, out var extension, out var mimeType, out var error))
                {
                    image.IsSupported = false;
                    image.SkipReason = error;
                    return image;
                }

                image.IsSupported = true;
                image.FileExtension = extension;
                image.MimeType = mimeType;
                image.ImageBytes = imageBytes;
                return image;
            }
            catch (Exception ex)
            {
                image.IsSupported = false;
                image.SkipReason = "Inline image stream could not be materialized: " + ex.Message;
                return image;
            }
        }

        /// <summary>
        /// Byte search for an operator that stands alone. The byte before must be a delimiter or
        /// the start of data. The byte after must be whitespace when requireTrailingWhitespace is
        /// set, or a delimiter or end of data otherwise. E.g. "BI" inside "/BIG" is rejected by its
        /// trailing "G".
        /// </summary>
        private static int FindOperatorToken(byte[] content, string token, int startIndex, bool requireTrailingWhitespace)
        {
            if (content == null || string.IsNullOrEmpty(token) || startIndex < 0)
            {
                return -1;
            }

            var tokenBytes = Encoding.ASCII.GetBytes(token);
            for (var i = startIndex; i <= content.Length - tokenBytes.Length; i++)
            {
                var match = true;
                for (var tokenIndex = 0; tokenIndex < tokenBytes.Length; tokenIndex++)
                {
                    if (content[i + tokenIndex] != tokenBytes[tokenIndex])
                    {
                        match = false;
                        break;
                    }
                }

                if (!match)
                {
                    continue;
                }

                // A preceding letter or digit means the match sits inside a longer token.
                if (i > 0 && !IsInlineImageDelimiter(content[i - 1]))
                {
                    continue;
                }

                var afterIndex = i + tokenBytes.Length;
                if (requireTrailingWhitespace)
                {
                    if (afterIndex >= content.Length || !IsInlineImageWhitespace(content[afterIndex]))
                    {
                        continue;
                    }
                }
                else if (afterIndex < content.Length && !IsInlineImageDelimiter(content[afterIndex]))
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// EI counts only when whitespace precedes it inside the data and a delimiter or end of
        /// data follows, which lowers the chance of matching those bytes inside binary image data.
        /// Returns -1 when no such EI exists.
        /// </summary>
        private static int FindInlineImageEnd(byte[] content, int startIndex)
        {
            for (var i = startIndex; i <= content.Length - 2; i++)
            {
                if (content[i] != (byte)'E' || content[i + 1] != (byte)'I')
                {
                    continue;
                }

                if (i <= startIndex || !IsInlineImageWhitespace(content[i - 1]))
                {
                    continue;
                }

                var after = i + 2;
                if (after >= content.Length || IsInlineImageDelimiter(content[after]))
                {
                    return i - 1;
                }
            }

            return -1;
        }

        /// <summary>
        /// NUL counts as whitespace alongside space, tab, LF, CR and form feed.
        /// </summary>
        private static bool IsInlineImageWhitespace(byte value)
        {
            return value == (byte)' ' ||
                   value == (byte)'\t' ||
                   value == (byte)'\n' ||
                   value == (byte)'\r' ||
                   value == (byte)'\f' ||
                   value == 0;
        }

        /// <summary>
        /// Whitespace plus the PDF delimiter characters; used to check the bytes around an
        /// operator.
        /// </summary>
        private static bool IsInlineImageDelimiter(byte value)
        {
            return IsInlineImageWhitespace(value) ||
                   value == (byte)'(' ||
                   value == (byte)')' ||
                   value == (byte)'<' ||
                   value == (byte)'>' ||
                   value == (byte)'[' ||
                   value == (byte)']' ||
                   value == (byte)'{' ||
                   value == (byte)'}' ||
                   value == (byte)'/' ||
                   value == (byte)'%';
        }

        /// <summary>
        /// Rewrites inline-image abbreviations into full names so ExtractIntValue, ExtractFilters
        /// and ExtractColorSpaceName work unchanged; e.g. "/W 10 /H 5 /CS /RGB /F /Fl" becomes
        /// "/Width 10 /Height 5 /ColorSpace /DeviceRGB /Filter /FlateDecode". Key abbreviations
        /// must follow whitespace or the start, and value abbreviations are replaced wherever a
        /// word boundary follows.
        /// </summary>
        private static string NormalizeInlineImageDictionary(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    Regex.Replace(
                                        Regex.Replace(
                                            Regex.Replace(
                                                Regex.Replace(
                                                    Regex.Replace(
                                                        Regex.Replace(
                                                            Regex.Replace(
                                                                Regex.Replace(
                                                                    Regex.Replace(
                                                                        Regex.Replace(
                                                                            Regex.Replace(content, @"(?<!\S)/W\b", "/Width"),
                                                                            @"(?<!\S)/H\b", "/Height"),
                                                                        @"(?<!\S)/BPC\b", "/BitsPerComponent"),
                                                                    @"(?<!\S)/CS\b", "/ColorSpace"),
                                                                @"(?<!\S)/F\b", "/Filter"),
                                                            @"(?<!\S)/DP\b", "/DecodeParms"),
                                                        @"(?<!\S)/IM\b", "/ImageMask"),
                                                    @"/G\b", "/DeviceGray"),
                                                @"/RGB\b", "/DeviceRGB"),
                                            @"/CMYK\b", "/DeviceCMYK"),
                                        @"/AHx\b", "/ASCIIHexDecode"),
                                    @"/A85\b", "/ASCII85Decode"),
                                @"/LZW\b", "/LZWDecode"),
                            @"/Fl\b", "/FlateDecode"),
                        @"/RL\b", "/RunLengthDecode"),
                    @"/CCF\b", "/CCITTFaxDecode"),
                @"/DCT\b", "/DCTDecode");
        }

        /// <summary>
        /// Checked in order: empty dictionary, an encrypted file that cannot be decrypted, image
        /// masks, no filter at all, and a last filter other than DCT, JPX or Flate. Returns null
        /// when the image may be attempted.
        /// </summary>
        private string GetUnsupportedImageReason(string objectContent, List<string> filters)
        {
            if (string.IsNullOrWhiteSpace(objectContent))
            {
                return "Image object content was empty.";
            }

            if (_encryptionInfo != null && _encryptionInfo.IsEncrypted && !_encryptionInfo.CanDecrypt)
            {
                return _encryptionInfo.Error ?? "Encrypted PDF streams are not supported.";
            }

            if (Regex.IsMatch(objectContent, @"/ImageMask\s+(true|1)\b", RegexOptions.IgnoreCase))
            {
                return "Image masks are not supported in this v1 extractor.";
            }

            if (filters == null || filters.Count == 0)
            {
                return "Unfiltered image streams are deferred in this v1 extractor.";
            }

            var terminalFilter = filters[filters.Count - 1];
            if (string.Equals(terminalFilter, "/DCTDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/DCT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/JPXDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/JPX", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/FlateDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/Fl", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return "Unsupported image filter '" + terminalFilter + "'.";
        }

        /// <summary>
        /// Decodes the object's stream, decryption plus filters, and hands the bytes to the
        /// byte-array overload.
        /// </summary>
        private bool TryMaterializeImageData(
            string objectContent,
            List<string> filters,
            PdfObject imageObject,
            out byte[] imageBytes,
            out string fileExtension,
            out string mimeType,
            out string error)
        {
            return TryMaterializeImageData(
                objectContent,
                filters,
                imageObject != null ? ExtractStreamData(imageObject) : null,
                out imageBytes,
                out fileExtension,
                out mimeType,
                out error);
        }

        /// <summary>
        /// Output follows the last filter. DCT bytes are trimmed to a JPEG and kept, JPX is
        /// converted to JPEG through ImageMagick, and Flate samples are re-encoded as PNG. Each
        /// path validates its result and sets error on failure.
        /// </summary>
        private bool TryMaterializeImageData(
            string objectContent,
            List<string> filters,
            byte[] decodedImageBytes,
            out byte[] imageBytes,
            out string fileExtension,
            out string mimeType,
            out string error)
        {
            imageBytes = null;
            fileExtension = null;
            mimeType = null;
            error = null;

            if (filters == null || filters.Count == 0)
            {
                error = "Unfiltered image streams are deferred in this v1 extractor.";
                return false;
            }

            var terminalFilter = filters[filters.Count - 1];
            if (string.Equals(terminalFilter, "/DCTDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/DCT", StringComparison.OrdinalIgnoreCase))
            {
                var normalized = NormalizeJpegBytes(decodedImageBytes);
                if (!LooksLikeJpeg(normalized))
                {
                    error = "DCTDecode image stream could not be materialized as a JPEG byte stream.";
                    return false;
                }

                imageBytes = normalized;
                fileExtension = "jpg";
                mimeType = "image/jpeg";
                return true;
            }

            if (string.Equals(terminalFilter, "/JPXDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/JPX", StringComparison.OrdinalIgnoreCase))
            {
                var normalized = NormalizeJpeg2000Bytes(decodedImageBytes);
                if (!LooksLikeJpeg2000(normalized))
                {
                    error = "JPXDecode image stream could not be materialized as a JPEG 2000 byte stream.";
                    return false;
                }

                if (!TryConvertJpeg2000ToJpeg(normalized, out var convertedBytes, out var conversionError))
                {
                    error = conversionError;
                    return false;
                }

                imageBytes = convertedBytes;
                fileExtension = "jpg";
                mimeType = "image/jpeg";
                return true;
            }

            if (string.Equals(terminalFilter, "/FlateDecode", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(terminalFilter, "/Fl", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryConvertFlateImageToPng(decodedImageBytes, objectContent, out var pngBytes, out var conversionError))
                {
                    error = conversionError;
                    return false;
                }

                imageBytes = pngBytes;
                fileExtension = "png";
                mimeType = "image/png";
                return true;
            }

            error = "Unsupported image filter '" + terminalFilter + "'.";
            return false;
        }

        /// <summary>
        /// Needs width and height. Bits per component default to 8, and any other depth is refused.
        /// The component count comes from the colour space, or from /DecodeParms /Colors when the
        /// space is unknown, and must be 1, 3 or 4: grey, RGB, or CMYK converted to RGBA. Predictor
        /// decoding runs before the buffer is length-checked and encoded.
        /// </summary>
        private bool TryConvertFlateImageToPng(byte[] rawImageBytes, string objectContent, out byte[] pngBytes, out string error)
        {
            pngBytes = null;
            error = null;

            if (rawImageBytes == null || rawImageBytes.Length == 0)
            {
                error = "FlateDecode image stream was empty.";
                return false;
            }

            var width = ExtractIntValue(objectContent, "/Width");
            var height = ExtractIntValue(objectContent, "/Height");
            var bitsPerComponent = ExtractIntValue(objectContent, "/BitsPerComponent");
            if (width <= 0 || height <= 0)
            {
                error = "FlateDecode image is missing width or height metadata.";
                return false;
            }

            if (bitsPerComponent <= 0)
            {
                bitsPerComponent = 8;
            }

            // PNG output here is written with bit depth 8 only, so other depths stop before any
            // decoding.
            if (bitsPerComponent != 8)
            {
                error = $"FlateDecode image bits-per-component '{bitsPerComponent}' is not supported.";
                return false;
            }

            var colorSpace = ExtractColorSpaceName(objectContent);
            var decodeParameters = GetDecodeParameters(objectContent);
            var colorComponents = GetColorComponentCount(colorSpace, objectContent);
            if (colorComponents <= 0 && decodeParameters.Colors > 0)
            {
                colorComponents = decodeParameters.Colors;
            }

            int pngColorType;
            switch (colorComponents)
            {
                case 1:
                    pngColorType = 0;
                    break;
                case 3:
                    pngColorType = 2;
                    break;
                case 4:
                    pngColorType = 6;
                    break;
                default:
                    error = $"FlateDecode image color space '{colorSpace ?? "(unknown)"}' is not supported.";
                    return false;
            }

            var predictor = decodeParameters.Predictor;
            // Predictor colours and columns default to the image's own component count and width.
            var predictorColors = decodeParameters.Colors > 0 ? decodeParameters.Colors : colorComponents;
            var predictorColumns = decodeParameters.Columns > 0 ? decodeParameters.Columns : width;
            var samplesPerRow = (long)predictorColumns * predictorColors;
            // A single predictor row must fit in the data; e.g. width 1000 RGB needs at least 3000
            // decoded bytes.
            if (predictorColors > rawImageBytes.Length || samplesPerRow > rawImageBytes.Length)
            {
                error = "FlateDecode image dimensions exceed the decoded stream length.";
                return false;
            }

            // E.g. 3 colours at 8 bits give bytesPerPixel (24 + 7) / 8 = 3, and 1000 columns give
            // a row of (3000 * 8 + 7) / 8 = 3000 bytes.
            var bytesPerPixel = (int)Math.Max(1L, (((long)predictorColors * bitsPerComponent) + 7) / 8);
            var predictedRowSize = (int)Math.Max(1L, ((samplesPerRow * bitsPerComponent) + 7) / 8);

            if (!TryApplyPredictor(rawImageBytes, predictor, predictedRowSize, bytesPerPixel, height, out var imagePixels, out error))
            {
                return false;
            }

            // Both length checks keep EncodePng's row copies inside the pixel buffer.
            var pixelCount = (long)width * height;
            if (pixelCount > imagePixels.Length)
            {
                error = $"Decoded FlateDecode image data was shorter than expected ({imagePixels.Length} < {pixelCount}).";
                return false;
            }

            var expectedPixelBytes = pixelCount * colorComponents;
            if (colorComponents == 4)
            {
                expectedPixelBytes = pixelCount * 4;
            }

            if (imagePixels.Length < expectedPixelBytes)
            {
                error = $"Decoded FlateDecode image data was shorter than expected ({imagePixels.Length} < {expectedPixelBytes}).";
                return false;
            }

            // CMYK samples become RGBA so PNG colour type 6 can hold them.
            if (colorComponents == 4)
            {
                imagePixels = ConvertCmykToRgba(imagePixels, width, height);
                pngColorType = 6;
            }

            pngBytes = EncodePng(imagePixels, width, height, pngColorType);
            return pngBytes != null && pngBytes.Length > 0;
        }

        /// <summary>
        /// Keeps the bytes from the first JPEG start marker (FF D8) through the last end marker (FF
        /// D9), dropping anything before or after. Returns the input unchanged when either marker
        /// is missing or there are fewer than 4 bytes.
        /// </summary>
        private static byte[] NormalizeJpegBytes(byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                return data;
            }

            var start = -1;
            for (var i = 0; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD8)
                {
                    start = i;
                    break;
                }
            }

            if (start < 0)
            {
                return data;
            }

            var end = -1;
            for (var i = data.Length - 2; i >= start; i--)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD9)
                {
                    end = i + 1;
                    break;
                }
            }

            if (end <= start)
            {
                return data;
            }

            var normalized = new byte[end - start + 1];
            Array.Copy(data, start, normalized, 0, normalized.Length);
            return normalized;
        }

        /// <summary>
        /// Drops any bytes before the container signature or, when it is absent, before the
        /// codestream start. Data already starting with one, or lacking both, is returned as is.
        /// </summary>
        private static byte[] NormalizeJpeg2000Bytes(byte[] data)
        {
            if (data == null || data.Length < 2)
            {
                return data;
            }

            var start = IndexOfSequence(data, Jpeg2000SignatureBox);
            if (start < 0)
            {
                start = IndexOfSequence(data, Jpeg2000CodestreamStart);
            }

            if (start <= 0)
            {
                return data;
            }

            var normalized = new byte[data.Length - start];
            Array.Copy(data, start, normalized, 0, normalized.Length);
            return normalized;
        }

        private static bool LooksLikeJpeg2000(byte[] data)
        {
            return LooksLikeJp2Container(data) || LooksLikeJpeg2000Codestream(data);
        }

        private static bool LooksLikeJp2Container(byte[] data)
        {
            return StartsWith(data, Jpeg2000SignatureBox);
        }

        private static bool LooksLikeJpeg2000Codestream(byte[] data)
        {
            return StartsWith(data, Jpeg2000CodestreamStart);
        }

        /// <summary>
        /// Decodes with ImageMagick, writes a JPEG at quality 90, and runs the result through the
        /// same marker check as DCT images. Decoder exceptions become an error string instead of
        /// propagating.
        /// </summary>
        private static bool TryConvertJpeg2000ToJpeg(byte[] jpeg2000Bytes, out byte[] jpegBytes, out string error)
        {
            jpegBytes = null;
            error = null;

            if (jpeg2000Bytes == null || jpeg2000Bytes.Length == 0)
            {
                error = "JPXDecode image stream was empty.";
                return false;
            }

            try
            {
                using (var image = new ImageMagick.MagickImage(jpeg2000Bytes))
                using (var output = new MemoryStream())
                {
                    image.Format = ImageMagick.MagickFormat.Jpeg;
                    // 90 is the output JPEG quality on ImageMagick's 0 to 100 scale.
                    image.Quality = 90;
                    image.Write(output);

                    var normalized = NormalizeJpegBytes(output.ToArray());
                    if (!LooksLikeJpeg(normalized))
                    {
                        error = "JPXDecode image stream could not be converted to a JPEG byte stream.";
                        return false;
                    }

                    jpegBytes = normalized;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "JPXDecode image stream could not be decoded as JPEG 2000: " + ex.Message;
                return false;
            }
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            if (data == null || prefix == null || data.Length < prefix.Length)
            {
                return false;
            }

            for (var i = 0; i < prefix.Length; i++)
            {
                if (data[i] != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first index of sequence, or -1 for null input, an empty sequence or data
        /// shorter than it.
        /// </summary>
        private static int IndexOfSequence(byte[] data, byte[] sequence)
        {
            if (data == null || sequence == null || sequence.Length == 0 || data.Length < sequence.Length)
            {
                return -1;
            }

            for (var i = 0; i <= data.Length - sequence.Length; i++)
            {
                var match = true;
                for (var j = 0; j < sequence.Length; j++)
                {
                    if (data[i + j] != sequence[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns a direct name such as "/DeviceRGB", or the family of an array whose second
        /// element is a reference, e.g. "[/ICCBased 7 0 R]" gives "/ICCBased". Other array forms
        /// give null.
        /// </summary>
        private string ExtractColorSpaceName(string objectContent)
        {
            if (string.IsNullOrWhiteSpace(objectContent))
            {
                return null;
            }

            var directMatch = Regex.Match(objectContent, @"/ColorSpace\s*/([A-Za-z0-9]+)");
            if (directMatch.Success)
            {
                return "/" + directMatch.Groups[1].Value;
            }

            var indirectMatch = Regex.Match(objectContent, @"/ColorSpace\s*\[\s*/([A-Za-z0-9]+)\s+(\d+)\s+(\d+)\s+R", RegexOptions.Singleline);
            if (indirectMatch.Success)
            {
                return "/" + indirectMatch.Groups[1].Value;
            }

            return null;
        }

        /// <summary>
        /// Device spaces give fixed counts. ICCBased follows the profile reference and reads its
        /// /N. Anything else gives 0, which lets /DecodeParms /Colors decide.
        /// </summary>
        private int GetColorComponentCount(string colorSpace, string objectContent)
        {
            if (string.Equals(colorSpace, "/DeviceGray", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(colorSpace, "/DeviceRGB", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (string.Equals(colorSpace, "/DeviceCMYK", StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            if (string.Equals(colorSpace, "/ICCBased", StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(objectContent, @"/ColorSpace\s*\[\s*/ICCBased\s+(\d+)\s+(\d+)\s+R", RegexOptions.Singleline);
                if (match.Success)
                {
                    var iccRef = match.Groups[1].Value + " " + match.Groups[2].Value;
                    if (_objects.TryGetValue(iccRef, out var iccObject))
                    {
                        var declaredComponents = ExtractIntValue(iccObject.Content, "/N");
                        if (declaredComponents > 0)
                        {
                            return declaredComponents;
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Finds /DecodeParms inline or indirect. With no dictionary all values stay 0, and a
        /// missing key reads as -1; callers use Colors and Columns only when above zero, and
        /// Predictor 1 or below means no prediction.
        /// </summary>
        private DecodeParameters GetDecodeParameters(string objectContent)
        {
            var result = new DecodeParameters();
            if (string.IsNullOrWhiteSpace(objectContent))
            {
                return result;
            }

            string dictionary = null;
            var dictMatch = Regex.Match(objectContent, @"/DecodeParms\s*<<(.*?)>>", RegexOptions.Singleline);
            if (dictMatch.Success)
            {
                dictionary = dictMatch.Groups[1].Value;
            }
            else
            {
                var objRef = ExtractReference(objectContent, "/DecodeParms");
                if (!string.IsNullOrWhiteSpace(objRef) && _objects.ContainsKey(objRef))
                {
                    dictionary = _objects[objRef].Content;
                }
            }

            if (string.IsNullOrWhiteSpace(dictionary))
            {
                return result;
            }

            result.Predictor = ExtractIntFromDictionary(dictionary, "/Predictor");
            result.Colors = ExtractIntFromDictionary(dictionary, "/Colors");
            result.Columns = ExtractIntFromDictionary(dictionary, "/Columns");
            result.BitsPerComponent = ExtractIntFromDictionary(dictionary, "/BitsPerComponent");
            return result;
        }

        /// <summary>
        /// First "key integer" match; -1 when the key is absent or the number does not fit an int.
        /// </summary>
        private static int ExtractIntFromDictionary(string content, string key)
        {
            var match = Regex.Match(content ?? string.Empty, Regex.Escape(key) + @"\s+(\d+)");
            if (!match.Success)
            {
                return -1;
            }

            return int.TryParse(match.Groups[1].Value, out var value) ? value : -1;
        }

        /// <summary>
        /// Predictor 2 (TIFF) adds each byte to the one bytesPerPixel earlier in its row.
        /// Predictors 10 to 15 (PNG) read a filter byte before each row and undo None, Sub, Up,
        /// Average or Paeth using the row decoded before it; the per-row byte, not the predictor
        /// number, picks the filter. The output is rowSize × rowCount bytes, and extra input is
        /// ignored.
        /// </summary>
        private static bool TryApplyPredictor(byte[] data, int predictor, int rowSize, int bytesPerPixel, int rowCount, out byte[] result, out string error)
        {
            result = null;
            error = null;

            if (predictor <= 1)
            {
                result = data;
                return true;
            }

            if (predictor == 2)
            {
                if (rowSize <= 0 || rowCount <= 0 || data.Length < (long)rowSize * rowCount)
                {
                    error = "TIFF predictor image data was shorter than expected.";
                    return false;
                }

                result = new byte[rowSize * rowCount];
                Buffer.BlockCopy(data, 0, result, 0, result.Length);

                for (var row = 0; row < rowCount; row++)
                {
                    var rowOffset = row * rowSize;
                    for (var column = bytesPerPixel; column < rowSize; column++)
                    {
                        // E.g. with bytesPerPixel 1, the row 10 5 5 decodes to 10 15 20; sums wrap
                        // modulo 256.
                        result[rowOffset + column] = (byte)(result[rowOffset + column] + result[rowOffset + column - bytesPerPixel]);
                    }
                }

                return true;
            }

            if (predictor >= 10 && predictor <= 15)
            {
                // Each encoded row is one filter byte plus rowSize data bytes, so 3000-byte rows
                // need 3001 bytes each.
                var encodedRowSize = (long)rowSize + 1;
                if (rowSize <= 0 || rowCount <= 0 || data.Length < encodedRowSize * rowCount)
                {
                    error = "PNG predictor image data was shorter than expected.";
                    return false;
                }

                result = new byte[rowSize * rowCount];
                var previousRow = new byte[rowSize];
                for (var row = 0; row < rowCount; row++)
                {
                    var sourceOffset = (int)(row * encodedRowSize);
                    var destinationOffset = row * rowSize;
                    var filterType = data[sourceOffset];

                    for (var column = 0; column < rowSize; column++)
                    {
                        var raw = data[sourceOffset + 1 + column];
                        var left = column >= bytesPerPixel ? result[destinationOffset + column - bytesPerPixel] : (byte)0;
                        var up = previousRow[column];
                        var upLeft = column >= bytesPerPixel ? previousRow[column - bytesPerPixel] : (byte)0;

                        switch (filterType)
                        {
                            case 0:
                                result[destinationOffset + column] = raw;
                                break;
                            case 1:
                                result[destinationOffset + column] = (byte)(raw + left);
                                break;
                            case 2:
                                result[destinationOffset + column] = (byte)(raw + up);
                                break;
                            case 3:
                                // Integer average of left and up; e.g. left 10 and up 21 adds 15.
                                result[destinationOffset + column] = (byte)(raw + ((left + up) / 2));
                                break;
                            case 4:
                                result[destinationOffset + column] = (byte)(raw + PaethPredictor(left, up, upLeft));
                                break;
                            default:
                                error = $"Unsupported PNG predictor filter type '{filterType}'.";
                                return false;
                        }
                    }

                    // The decoded row becomes "up" for the next row; the first row sees zeros.
                    Buffer.BlockCopy(result, destinationOffset, previousRow, 0, rowSize);
                }

                return true;
            }

            error = $"Unsupported predictor '{predictor}'.";
            return false;
        }

        /// <summary>
        /// Picks the neighbour closest to left + up − upLeft, preferring left, then up, on ties.
        /// E.g. left 10, up 20, upLeft 15 give p = 15 and distances 5, 5, 0, so upLeft wins.
        /// </summary>
        private static int PaethPredictor(int left, int up, int upLeft)
        {
            var p = left + up - upLeft;
            var pLeft = Math.Abs(p - left);
            var pUp = Math.Abs(p - up);
            var pUpLeft = Math.Abs(p - upLeft);

            if (pLeft <= pUp && pLeft <= pUpLeft)
            {
                return left;
            }

            if (pUp <= pUpLeft)
            {
                return up;
            }

            return upLeft;
        }

        /// <summary>
        /// Per pixel, each RGB channel is 255 × (1 − min(1, ink × (1 − k) + k)) and alpha is 255.
        /// E.g. C = 255 with M, Y and K at 0 gives R 0, G 255, B 255.
        /// </summary>
        private static byte[] ConvertCmykToRgba(byte[] cmykBytes, int width, int height)
        {
            var rgba = new byte[width * height * 4];

            for (int source = 0, destination = 0;
                 source + 3 < cmykBytes.Length && destination + 3 < rgba.Length;
                 source += 4, destination += 4)
            {
                var c = cmykBytes[source] / 255.0;
                var m = cmykBytes[source + 1] / 255.0;
                var y = cmykBytes[source + 2] / 255.0;
                var k = cmykBytes[source + 3] / 255.0;

                rgba[destination] = (byte)(255 * (1 - Math.Min(1, c * (1 - k) + k)));
                rgba[destination + 1] = (byte)(255 * (1 - Math.Min(1, m * (1 - k) + k)));
                rgba[destination + 2] = (byte)(255 * (1 - Math.Min(1, y * (1 - k) + k)));
                rgba[destination + 3] = 255;
            }

            return rgba;
        }

        /// <summary>
        /// Each row gets filter byte 0, the rows are compressed with DeflateStream, and the result
        /// is wrapped in the PNG signature, IHDR, one IDAT and IEND. Bytes per pixel follow the
        /// colour type: 0 gives 1, 2 gives 3, anything else 4.
        /// </summary>
        private static byte[] EncodePng(byte[] rawPixels, int width, int height, int colorType)
        {
            var bytesPerPixel = colorType == 0 ? 1 : colorType == 2 ? 3 : 4;
            var rowSize = width * bytesPerPixel;
            var filteredData = new byte[(rowSize + 1) * height];
            for (var row = 0; row < height; row++)
            {
                var destinationOffset = row * (rowSize + 1);
                var sourceOffset = row * rowSize;
                // Filter type 0 stores the row unpredicted, so no per-row filtering work is
                // needed.
                filteredData[destinationOffset] = 0;
                Buffer.BlockCopy(rawPixels, sourceOffset, filteredData, destinationOffset + 1, rowSize);
            }

            byte[] compressedData;
            using (var compressed = new MemoryStream())
            {
                using (var deflate = new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true))
                {
                    deflate.Write(filteredData, 0, filteredData.Length);
                }

                compressedData = compressed.ToArray();
            }

            using (var png = new MemoryStream())
            {
                var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
                png.Write(signature, 0, signature.Length);

                WritePngChunk(png, "IHDR", BuildIhdrData(width, height, colorType));
                WritePngChunk(png, "IDAT", compressedData);
                WritePngChunk(png, "IEND", new byte[0]);

                return png.ToArray();
            }
        }

        /// <summary>
        /// 13 bytes: big-endian width and height, bit depth 8, the colour type, then compression,
        /// filter and interlace methods all 0.
        /// </summary>
        private static byte[] BuildIhdrData(int width, int height, int colorType)
        {
            var ihdr = new byte[13];
            WriteInt32BigEndian(ihdr, 0, width);
            WriteInt32BigEndian(ihdr, 4, height);
            ihdr[8] = 8;
            ihdr[9] = (byte)colorType;
            ihdr[10] = 0;
            ihdr[11] = 0;
            ihdr[12] = 0;
            return ihdr;
        }

        /// <summary>
        /// Layout is the big-endian length of the data only, the type, the data, then a CRC over
        /// type plus data.
        /// </summary>
        private static void WritePngChunk(Stream stream, string chunkType, byte[] data)
        {
            var chunkTypeBytes = Encoding.ASCII.GetBytes(chunkType);
            var lengthBytes = new byte[4];
            WriteInt32BigEndian(lengthBytes, 0, data?.Length ?? 0);

            stream.Write(lengthBytes, 0, lengthBytes.Length);
            stream.Write(chunkTypeBytes, 0, chunkTypeBytes.Length);
            if (data != null && data.Length > 0)
            {
                stream.Write(data, 0, data.Length);
            }

            var crcBytes = ComputePngCrc(chunkTypeBytes, data ?? new byte[0]);
            stream.Write(crcBytes, 0, crcBytes.Length);
        }

        /// <summary>
        /// Bitwise CRC-32 in the form PNG uses, computed bit by bit without a lookup table over
        /// type and data.
        /// </summary>
        private static byte[] ComputePngCrc(byte[] chunkType, byte[] data)
        {
            var crcInput = new byte[chunkType.Length + data.Length];
            Buffer.BlockCopy(chunkType, 0, crcInput, 0, chunkType.Length);
            if (data.Length > 0)
            {
                Buffer.BlockCopy(data, 0, crcInput, chunkType.Length, data.Length);
            }

            var crc = 0xFFFFFFFFu;
            for (var i = 0; i < crcInput.Length; i++)
            {
                crc ^= crcInput[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    var mask = (uint)((crc & 1) == 1 ? 0xEDB88320 : 0);
                    crc = (crc >> 1) ^ mask;
                }
            }

            crc ^= 0xFFFFFFFFu;

            var crcBytes = new byte[4];
            // The unchecked cast keeps all 32 bits so WriteInt32BigEndian emits them unchanged.
            WriteInt32BigEndian(crcBytes, 0, unchecked((int)crc));
            return crcBytes;
        }

        private static void WriteInt32BigEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)((value >> 24) & 0xFF);
            buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 3] = (byte)(value & 0xFF);
        }

        /// <summary>
        /// Needs start and end markers at both ends, so NormalizeJpegBytes runs first to strip
        /// surrounding bytes.
        /// </summary>
        private static bool LooksLikeJpeg(byte[] data)
        {
            return data != null &&
                   data.Length >= 4 &&
                   data[0] == 0xFF &&
                   data[1] == 0xD8 &&
                   data[data.Length - 2] == 0xFF &&
                   data[data.Length - 1] == 0xD9;
        }

        /// <summary>
        /// Loose substring test used only by the scan of all stream objects; any apostrophe or
        /// double quote counts as a show operator.
        /// </summary>
        private bool ContainsTextOperators(byte[] data)
        {
            var content = Encoding.ASCII.GetString(data);
            return content.Contains("BT") && content.Contains("ET") && (content.Contains("Tj") || content.Contains("TJ") || content.Contains("'") || content.Contains("\""));
        }

        /// <summary>
        /// Raw bytes from the file, then decryption with the stream method, then the filter chain.
        /// Any exception gives null, which callers treat as "no stream".
        /// </summary>
        private byte[] ExtractStreamData(PdfObject obj)
        {
            try
            {
                var content = obj.Content;
                var rawData = ExtractRawStreamData(obj);
                var decryptedData = DecryptObjectData(obj, rawData, _encryptionInfo?.StreamCryptMethod);
                return decryptedData != null ? DecompressStream(decryptedData, content) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Data is returned unchanged unless the file is decryptable and the method is "/V2" (RC4)
        /// or "/AESV2" (AES); per-object keys come from BuildObjectKey. A failed AES decrypt also
        /// returns the original bytes.
        /// </summary>
        private byte[] DecryptObjectData(PdfObject obj, byte[] data, string cryptMethod)
        {
            if (obj == null || data == null || data.Length == 0)
            {
                return data;
            }

            if (_encryptionInfo == null || !_encryptionInfo.IsEncrypted || !_encryptionInfo.CanDecrypt)
            {
                return data;
            }

            if (string.IsNullOrWhiteSpace(cryptMethod) || string.Equals(cryptMethod, "/Identity", StringComparison.OrdinalIgnoreCase))
            {
                return data;
            }

            if (string.Equals(cryptMethod, "/V2", StringComparison.OrdinalIgnoreCase))
            {
                var objectKey = BuildObjectKey(_encryptionInfo.FileKey, obj.ObjectNumber, obj.GenerationNumber, false);
                return ApplyRc4(objectKey, data);
            }

            if (string.Equals(cryptMethod, "/AESV2", StringComparison.OrdinalIgnoreCase))
            {
                var objectKey = BuildObjectKey(_encryptionInfo.FileKey, obj.ObjectNumber, obj.GenerationNumber, true);
                return TryDecryptAesV2(objectKey, data) ?? data;
            }

            return data;
        }

        /// <summary>
        /// Prefers exact bytes from the file, taken at the object's recorded offset or found by
        /// searching for its header, via ExtractRawStreamFromBytes. Only when that fails does it
        /// cut the stream out of the object's char content.
        /// </summary>
        private byte[] ExtractRawStreamData(PdfObject obj)
        {
            if (obj == null || string.IsNullOrEmpty(obj.Content)) return null;

            try
            {
                var content = obj.Content;

                var streamIdx = content.IndexOf("stream", StringComparison.Ordinal);
                var endstreamIdx = content.LastIndexOf("endstream", StringComparison.Ordinal);
                if (streamIdx < 0 || endstreamIdx < 0 || endstreamIdx <= streamIdx) return null;

                // RawOffset is set for every parsed object, so the header search is used only when
                // the offset is negative.
                var objStart = obj.RawOffset >= 0 ? obj.RawOffset : FindObjectStart(obj.ObjectNumber, obj.GenerationNumber);
                if (objStart >= 0)
                {
                    var rawData = ExtractRawStreamFromBytes(objStart, obj);
                    if (rawData != null) return rawData;
                }

                // Char-content path: skip "stream" and one CR and/or LF, then take everything up
                // to the last "endstream" with trailing whitespace trimmed.
                streamIdx += 6;
                if (streamIdx < content.Length && content[streamIdx] == '\r') streamIdx++;
                if (streamIdx < content.Length && content[streamIdx] == '\n') streamIdx++;

                var streamContent = content.Substring(streamIdx, endstreamIdx - streamIdx);
                var trimmed = streamContent.TrimEnd();
                return Encoding.GetEncoding("ISO-8859-1").GetBytes(trimmed);
            }
            catch { return null; }
        }

        /// <summary>
        /// First byte position of the "n g obj" header, or -1 when absent.
        /// </summary>
        private int FindObjectStart(int objNum, int genNum)
        {
            var searchBytes = Encoding.ASCII.GetBytes($"{objNum} {genNum} obj");
            for (int i = 0; i <= _data.Length - searchBytes.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < searchBytes.Length && match; j++)
                    if (_data[i + j] != searchBytes[j]) match = false;
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds the first "stream" keyword from the object start and skips one CR and/or LF. It
        /// then takes /Length bytes when that length is positive and fits; otherwise it scans to
        /// "endstream" and drops trailing CR/LF bytes. Indirect /Length values are resolved by
        /// ExtractIntValue.
        /// </summary>
        private byte[] ExtractRawStreamFromBytes(int objStart, PdfObject obj)
        {
            try
            {
                var streamBytes = Encoding.ASCII.GetBytes("stream");
                int streamOffset = -1;

                for (int i = objStart; i <= _data.Length - streamBytes.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < streamBytes.Length && match; j++)
                        if (_data[i + j] != streamBytes[j]) match = false;
                    if (match) { streamOffset = i + streamBytes.Length; break; }
                }

                if (streamOffset < 0) return null;

                if (streamOffset < _data.Length && _data[streamOffset] == '\r') streamOffset++;
                if (streamOffset < _data.Length && _data[streamOffset] == '\n') streamOffset++;

                // E.g. /Length 500 with 10,000 bytes left copies exactly 500 bytes, even if
                // "endstream" bytes occur inside the binary data.
                var lengthValue = ExtractIntValue(obj.Content, "/Length");
                if (lengthValue > 0 && lengthValue <= _data.Length - streamOffset)
                {
                    var result = new byte[lengthValue];
                    Array.Copy(_data, streamOffset, result, 0, lengthValue);
                    return result;
                }

                var endstreamBytes = Encoding.ASCII.GetBytes("endstream");
                int endOffset = -1;
                for (int i = streamOffset; i <= _data.Length - endstreamBytes.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < endstreamBytes.Length && match; j++)
                        if (_data[i + j] != endstreamBytes[j]) match = false;
                    if (match) { endOffset = i; break; }
                }

                if (endOffset > streamOffset)
                {
                    // Strips the end-of-line bytes before "endstream", which belong to the syntax
                    // rather than the data.
                    while (endOffset > streamOffset && (_data[endOffset - 1] == '\r' || _data[endOffset - 1] == '\n'))
                        endOffset--;

                    var length = endOffset - streamOffset;
                    var result = new byte[length];
                    Array.Copy(_data, streamOffset, result, 0, length);
                    return result;
                }

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Filters apply in declared order: Flate, ASCIIHex, ASCII85 and LZW decode. An exception
        /// returns the original input.
        /// </summary>
        private byte[] DecompressStream(byte[] data, string objectContent)
        {
            if (data == null || data.Length == 0) return data;

            var filters = ExtractFilters(objectContent);
            if (filters.Count == 0) return data;

            try
            {
                byte[] result = data;
                foreach (var filter in filters)
                {
                    switch (filter)
                    {
                        case "/FlateDecode": case "/Fl": result = DecompressFlateDecode(result); break;
                        case "/ASCIIHexDecode": case "/AHx": result = DecodeASCIIHex(result); break;
                        case "/A85": case "/ASCII85Decode": result = DecodeASCII85(result); break;
                        case "/LZW": case "/LZWDecode": result = DecodeLZW(result); break;
                        // JPX data passes through untouched so TryConvertJpeg2000ToJpeg receives
                        // the image bytes.
                        case "/JPX": case "/JPXDecode": break;
                        // Any other filter, DCT among them, stops the chain and returns what was
                        // decoded so far, which keeps JPEG data intact for image extraction.
                        default: return result;
                    }
                }
                return result;
            }
            catch { return data; }
        }

        private void TrackContentStream(byte[] streamData)
        {
        }

        /// <summary>
        /// The array form gives each name in order, e.g. "/Filter [/ASCII85Decode /FlateDecode]"
        /// gives both. Otherwise a single "/Filter /Name" is read. Names keep their leading slash.
        /// </summary>
        private List<string> ExtractFilters(string objectContent)
        {
            var filters = new List<string>();
            if (string.IsNullOrEmpty(objectContent)) return filters;

            var filterArray = Regex.Match(objectContent, @"/Filter\s*\[(.*?)\]", RegexOptions.Singleline);
            if (filterArray.Success)
            {
                var filterNames = Regex.Matches(filterArray.Groups[1].Value, @"/([A-Za-z0-9]+)");
                foreach (Match f in filterNames) filters.Add("/" + f.Groups[1].Value);
                return filters;
            }

            var singleFilter = Regex.Match(objectContent, @"/Filter\s*/([A-Za-z0-9]+)");
            if (singleFilter.Success) filters.Add("/" + singleFilter.Groups[1].Value);

            return filters;
        }

        /// <summary>
        /// Tries in turn: ZLibStream over the whole buffer; then, when the zlib header is valid,
        /// ZLibStream and raw deflate over the payload without the trailing 4-byte checksum, and
        /// raw deflate with it; finally raw deflate over everything. When all fail, the input is
        /// returned unchanged.
        /// </summary>
        private byte[] DecompressFlateDecode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            var inflated = TryInflateWithZLibStream(data, 0, data.Length);
            if (inflated != null)
            {
                return inflated;
            }

            if (TryGetZlibPayloadOffset(data, out var payloadOffset))
            {
                var payloadLength = data.Length - payloadOffset;
                inflated = payloadLength > 4
                    ? TryInflateWithZLibStream(data, payloadOffset, payloadLength - 4)
                    : null;

                if (inflated == null)
                {
                    inflated = payloadLength > 4
                        ? TryInflate(data, payloadOffset, payloadLength - 4)
                        : null;
                }

                if (inflated == null)
                {
                    inflated = TryInflate(data, payloadOffset, payloadLength);
                }

                if (inflated != null)
                {
                    return inflated;
                }
            }

            return TryInflate(data, 0, data.Length) ?? data;
        }

        /// <summary>
        /// ZLibStream is found by reflection, so the method returns null where that type does not
        /// exist as well as on any decode error. The true argument leaves the input stream open.
        /// </summary>
        private static byte[] TryInflateWithZLibStream(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0 || offset < 0 || offset + count > data.Length)
            {
                return null;
            }

            try
            {
                var zlibType = Type.GetType("System.IO.Compression.ZLibStream, System.IO.Compression", throwOnError: false);
                if (zlibType == null)
                {
                    return null;
                }

                using (var input = new MemoryStream(data, offset, count))
                using (var zlibStream = (Stream)Activator.CreateInstance(
                    zlibType,
                    input,
                    System.IO.Compression.CompressionMode.Decompress,
                    true))
                using (var output = new MemoryStream())
                {
                    zlibStream.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Raw deflate over the given slice; null on bad arguments or any decode error.
        /// </summary>
        private static byte[] TryInflate(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0 || offset < 0 || offset + count > data.Length)
            {
                return null;
            }

            try
            {
                using (var input = new MemoryStream(data, offset, count))
                using (var deflateStream = new System.IO.Compression.DeflateStream(input, System.IO.Compression.CompressionMode.Decompress))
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
        /// Checks the two-byte zlib header: method 8 in the low nibble of the first byte, and the
        /// 16-bit header a multiple of 31. E.g. 0x78 0x9C has low nibble 8, and 0x789C = 30876 = 31
        /// × 996.
        /// </summary>
        private static bool TryGetZlibPayloadOffset(byte[] data, out int payloadOffset)
        {
            payloadOffset = 0;
            if (data == null || data.Length < 2)
            {
                return false;
            }

            var cmf = data[0];
            var flg = data[1];
            if ((cmf & 0x0F) != 8)
            {
                return false;
            }

            var header = (cmf << 8) + flg;
            if (header % 31 != 0)
            {
                return false;
            }

            payloadOffset = 2;
            // Flag 0x20 marks a preset dictionary whose 4-byte id follows the header and must be
            // skipped.
            if ((flg & 0x20) != 0)
            {
                if (data.Length < 6)
                {
                    payloadOffset = 0;
                    return false;
                }

                payloadOffset += 4;
            }

            return payloadOffset < data.Length;
        }

        /// <summary>
        /// Drops spaces and line breaks and a trailing "&gt;", and pads an odd digit count with
        /// "0"; e.g. "0A1B2&gt;" gives 0A 1B 20.
        /// </summary>
        private byte[] DecodeASCIIHex(byte[] data)
        {
            var hex = Encoding.ASCII.GetString(data).Replace(" ", "").Replace("\n", "").Replace("\r", "");
            if (hex.EndsWith(">")) hex = hex.Substring(0, hex.Length - 1);
            if (hex.Length % 2 != 0) hex += "0";

            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return result;
        }

        /// <summary>
        /// Each group of five characters from "!" to "u" is a base-85 number written as four
        /// big-endian bytes. "z" stands for four zero bytes, and the "&lt;~" and "~&gt;" delimiters
        /// are dropped. A final group of n characters is padded with value 84 and yields n − 1
        /// bytes; e.g. three characters yield two bytes.
        /// </summary>
        private byte[] DecodeASCII85(byte[] data)
        {
            var str = Encoding.ASCII.GetString(data).Replace(" ", "").Replace("\n", "").Replace("\r", "").Replace("\t", "");
            if (str.StartsWith("<~")) str = str.Substring(2);
            if (str.EndsWith("~>")) str = str.Substring(0, str.Length - 2);

            var result = new List<byte>();
            int i = 0;

            while (i < str.Length)
            {
                if (str[i] == 'z')
                {
                    result.AddRange(new byte[4]);
                    i++;
                    continue;
                }

                uint value = 0;
                int count = 0;

                for (int j = 0; j < 5 && i + j < str.Length; j++)
                {
                    char c = str[i + j];
                    if (c >= '!' && c <= 'u') { value = value * 85 + (uint)(c - 33); count++; }
                }

                // A single leftover character cannot form a byte, so decoding ends there.
                if (count < 2) break;

                for (int j = count; j < 5; j++) value = value * 85 + 84;

                var bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian) Array.Reverse(bytes);

                for (int j = 0; j < count - 1 && j < 4; j++)
                    result.Add(bytes[j]);

                i += count;
            }

            return result.ToArray();
        }

        /// <summary>
        /// Variable-width LZW: codes start at 9 bits, 256 resets the table and width, 257 ends the
        /// data, and an unknown code stops decoding with the bytes produced so far. The table stops
        /// growing at 4096 entries.
        /// </summary>
        private byte[] DecodeLZW(byte[] data)
        {
            try
            {
                var result = new List<byte>();
                var dict = new Dictionary<int, byte[]>();
                for (int i = 0; i < 256; i++) dict[i] = new byte[] { (byte)i };

                int dictSize = 258, codeLen = 9, pos = 0, prev = -1;

                while (pos + codeLen <= data.Length * 8)
                {
                    int code = ReadBits(data, pos, codeLen);
                    pos += codeLen;

                    if (code == 256) { dict.Clear(); for (int i = 0; i < 256; i++) dict[i] = new byte[] { (byte)i }; dictSize = 258; codeLen = 9; prev = -1; continue; }
                    if (code == 257) break;

                    byte[] entry;
                    // A code equal to the next free slot is the case where the new entry is the
                    // previous string plus its own first byte.
                    if (dict.ContainsKey(code)) entry = dict[code];
                    else if (code == dictSize && prev >= 0) { entry = new byte[dict[prev].Length + 1]; Array.Copy(dict[prev], entry, dict[prev].Length); entry[dict[prev].Length] = dict[prev][0]; }
                    else break;

                    result.AddRange(entry);

                    if (prev >= 0 && dictSize < 4096)
                    {
                        var newEntry = new byte[dict[prev].Length + 1];
                        Array.Copy(dict[prev], newEntry, dict[prev].Length);
                        newEntry[dict[prev].Length] = entry[0];
                        dict[dictSize++] = newEntry;
                        // Width grows one bit once the table reaches 512, 1024 and 2048 entries,
                        // up to 12 bits.
                        if (dictSize >= (1 << codeLen) && codeLen < 12) codeLen++;
                    }

                    prev = code;
                }

                return result.ToArray();
            }
            catch { return data; }
        }

        /// <summary>
        /// Reads numBits bits, most significant first, from bitPosition; bits past the end read as
        /// zero. E.g. position 4, 9 bits over 0x0F 0xF0 gives 510.
        /// </summary>
        private int ReadBits(byte[] data, int bitPosition, int numBits)
        {
            int value = 0;
            for (int i = 0; i < numBits; i++)
            {
                int byteIdx = (bitPosition + i) / 8, bitIdx = 7 - ((bitPosition + i) % 8);
                if (byteIdx < data.Length && (data[byteIdx] & (1 << bitIdx)) != 0)
                    value |= (1 << (numBits - 1 - i));
            }
            return value;
        }

        /// <summary>
        /// Each lazily matched BT…ET text object is decoded and followed by a space; the font
        /// carries from one text object to the next through the ref parameter.
        /// </summary>
        private string ExtractTextFromContentStream(byte[] streamData)
        {
            if (streamData == null || streamData.Length == 0) return string.Empty;

            var content = Encoding.GetEncoding("ISO-8859-1").GetString(streamData);
            var sb = new StringBuilder();
            string currentFont = null;

            var textObjPattern = new Regex(@"BT\s*(.*?)\s*ET", RegexOptions.Singleline);
            var textObjs = textObjPattern.Matches(content);

            foreach (Match textObj in textObjs)
            {
                var textContent = textObj.Groups[1].Value;
                var text = ExtractTextFromTextObject(textContent, ref currentFont);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.Append(text);
                    sb.Append(" ");
                }
            }

            // A stream with no BT/ET pair is decoded as if it were one text object.
            if (textObjs.Count == 0)
            {
                var text = ExtractTextFromTextObject(content, ref currentFont);
                if (!string.IsNullOrWhiteSpace(text)) sb.Append(text);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the plain path, font state does not carry between text objects; each starts with
        /// no font and size 12.
        /// </summary>
        private List<TextRun> ExtractFormattedTextFromContentStream(byte[] streamData)
        {
            var runs = new List<TextRun>();
            if (streamData == null || streamData.Length == 0) return runs;

            var content = Encoding.GetEncoding("ISO-8859-1").GetString(streamData);
            var textObjPattern = new Regex(@"BT\s*(.*?)\s*ET", RegexOptions.Singleline);
            var textObjs = textObjPattern.Matches(content);

            foreach (Match textObj in textObjs)
            {
                var textContent = textObj.Groups[1].Value;
                var objRuns = ExtractFormattedTextFromTextObject(textContent);
                runs.AddRange(objRuns);
            }

            if (textObjs.Count == 0)
            {
                var objRuns = ExtractFormattedTextFromTextObject(content);
                runs.AddRange(objRuns);
            }

            return runs;
        }

        /// <summary>
        /// Works line by line, tracking font, size and an approximate position: Tm sets x and y, Td
        /// and TD add offsets, and T* moves down 1.2 × size. A run starts a paragraph when its y
        /// differs from the last text-producing line's by more than 1.5 × the current size; e.g. at
        /// size 12, a jump over 18 units.
        /// </summary>
        private List<TextRun> ExtractFormattedTextFromTextObject(string content)
        {
            var runs = new List<TextRun>();
            string currentFont = null;
            float currentFontSize = 12;
            float currentY = 0;
            float currentX = 0;
            float lastY = float.NaN;

            var lines = content.Split('\n');
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                var fontMatch = Regex.Match(trimmed, @"/(\w+)\s+([\d.]+)\s+Tf");
                if (fontMatch.Success)
                {
                    currentFont = fontMatch.Groups[1].Value;
                    float.TryParse(fontMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out currentFontSize);
                }

                var posMatch = Regex.Match(trimmed, @"[\d.-]+\s+[\d.-]+\s+[\d.-]+\s+[\d.-]+\s+([\d.-]+)\s+([\d.-]+)\s+Tm");
                if (posMatch.Success)
                {
                    float.TryParse(posMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out currentX);
                    float.TryParse(posMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out currentY);
                }

                var tdMatch = Regex.Match(trimmed, @"([\d.-]+)\s+([\d.-]+)\s+T[dD]");
                if (tdMatch.Success)
                {
                    float.TryParse(tdMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dx);
                    float.TryParse(tdMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dy);
                    currentX += dx;
                    currentY += dy;
                }

                // Only a line that is exactly "T*" moves the position here.
                if (trimmed == "T*")
                {
                    currentY -= currentFontSize * 1.2f;
                    continue;
                }

                var lineRuns = ExtractTextRunsFromOperators(trimmed, currentFont, currentFontSize, currentX, currentY);
                foreach (var run in lineRuns)
                {
                    // The first text line has no previous y, so it never starts a paragraph.
                    if (!float.IsNaN(lastY) && Math.Abs(currentY - lastY) > currentFontSize * 1.5f)
                    {
                        run.StartsNewParagraph = true;
                    }
                    runs.Add(run);
                }

                if (lineRuns.Count > 0) lastY = currentY;
            }

            return runs;
        }

        /// <summary>
        /// One run per matched show operator, grouped by kind rather than stream order: "(…) Tj",
        /// TJ arrays, hex Tj, then quote strings, which carry StartsNewLine. All runs share the
        /// line's font, size and position.
        /// </summary>
        private List<TextRun> ExtractTextRunsFromOperators(string line, string fontName, float fontSize, float x, float y)
        {
            var runs = new List<TextRun>();
            string result;
            var fontInfo = GetFontInfo(fontName);

            var simpleStrings = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*Tj");
            foreach (Match match in simpleStrings.Matches(line))
            {
                result = DecodeTextString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(result))
                    runs.Add(CreateTextRun(result, fontInfo, fontSize, x, y));
            }

            var arrayStrings = new Regex(@"\[(.*?)\]\s*TJ", RegexOptions.Singleline);
            foreach (Match match in arrayStrings.Matches(line))
            {
                var arrayContent = match.Groups[1].Value;
                // Arrays holding "<" use the hex-aware parser so hex codes mixed with literal
                // strings are decoded.
                result = arrayContent.Contains("<")
                    ? ExtractTextFromTJArrayWithHex(arrayContent, fontName)
                    : ExtractTextFromTJArray(arrayContent, fontName);
                if (!string.IsNullOrEmpty(result))
                    runs.Add(CreateTextRun(result, fontInfo, fontSize, x, y));
            }

            var hexStrings = new Regex(@"<([0-9A-Fa-f]+)>\s*Tj");
            foreach (Match match in hexStrings.Matches(line))
            {
                result = DecodeHexString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(result))
                    runs.Add(CreateTextRun(result, fontInfo, fontSize, x, y));
            }

            var quoteStrings = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*'");
            foreach (Match match in quoteStrings.Matches(line))
            {
                result = DecodeTextString(match.Groups[1].Value, fontName);
                if (!string.IsNullOrEmpty(result))
                {
                    var run = CreateTextRun(result, fontInfo, fontSize, x, y);
                    // The quote operator moves to the next line before showing, so the run is
                    // marked to break the line in the markdown.
                    run.StartsNewLine = true;
                    runs.Add(run);
                }
            }

            return runs;
        }

        /// <summary>
        /// A null FontInfo yields a plain run with no bold, italic or monospace flags.
        /// </summary>
        private TextRun CreateTextRun(string text, FontInfo fontInfo, float fontSize, float x, float y)
        {
            return new TextRun
            {
                Text = text,
                FontSize = fontSize,
                IsBold = fontInfo?.IsBold == true,
                IsItalic = fontInfo?.IsItalic == true,
                IsMonospace = fontInfo?.IsMonospace == true,
                X = x,
                Y = y
            };
        }

        /// <summary>
        /// The most frequent rounded x is taken as the body margin. Lines starting more than 5
        /// units right of it, or starting with a bullet, number or letter marker, count toward
        /// lists. An item is recorded only from the second consecutive such line within 50 units
        /// vertically. Lines with two or more runs become table-row candidates.
        /// </summary>
        private StructureInfo DetectDocumentStructure(List<TextRun> runs)
        {
            var info = new StructureInfo();
            if (runs == null || runs.Count < 2) return info;

            var textRuns = runs.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
            var xPositions = textRuns.Select(r => (float)Math.Round(r.X, 1)).ToList();

            // E.g. x values 72, 72, 72, 90 give a margin of 72, and 90 becomes the one indent
            // position.
            var baseX = xPositions.GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? 0;
            var uniqueXPositions = xPositions.Distinct().Where(x => x > baseX).OrderBy(x => x).ToList();

            var lineGroups = GroupRunsByLine(textRuns, 3f);
            var candidateRows = new List<TableRowCandidate>();
            float? prevY = null;
            int consecutiveIndentedLines = 0;
            float lastIndentX = 0;

            foreach (var lineGroup in lineGroups.OrderByDescending(g => g.Key))
            {
                var lineRuns = lineGroup.Value.OrderBy(r => r.X).ToList();
                if (lineRuns.Count == 0) continue;

                var lineX = (float)Math.Round(lineRuns[0].X, 1);
                var lineY = lineGroup.Key;

                bool isIndented = lineX > baseX + 5;
                bool hasListMarker = false;
                var joinedText = string.Join(" ", lineRuns.Select(r => r.Text?.Trim()));
                var listMatch = Regex.Match(joinedText, @"^([•\-\*►▪◦‣⁃]|\d+[\.\):]|[a-zA-Z][\.\):])");
                if (listMatch.Success) hasListMarker = true;

                if (isIndented || hasListMarker)
                {
                    // Level counts the indent positions right of the margin that this line reaches
                    // within 2 units; e.g. indents at 72 and 90 with a line at 90 give level 2.
                    int level = 0;
                    foreach (var lx in uniqueXPositions)
                    {
                        if (!(lineX >= lx - 2f)) break;
                        level++;
                    }

                    // Lines are visited top to bottom, so y falls; a gap of 50 or more units
                    // restarts the streak at 1.
                    if (prevY == null || Math.Abs(lineY - prevY.Value) < 50f)
                    {
                        consecutiveIndentedLines++;
                        if (consecutiveIndentedLines >= 2)
                        {
                            info.ListItems[lineY] = new ListItemInfo
                            {
                                Level = Math.Max(1, level),
                                IsNumbered = Regex.IsMatch(joinedText, @"^\d+[\.\):]"),
                                MarkerText = hasListMarker ? listMatch.Value : null
                            };
                        }
                        lastIndentX = lineX;
                    }
                    else
                    {
                        consecutiveIndentedLines = 1;
                    }
                    prevY = lineY;
                }
                else if (consecutiveIndentedLines <= 0 || !(Math.Abs(lineX - lastIndentX) < 3f))
                {
                    // A plain line keeps the streak only when it starts within 3 units of the last
                    // list line's x, as with wrapped text of a list at the margin.
                    consecutiveIndentedLines = 0;
                    prevY = null;
                }

                // Cell positions are rounded to whole units for column matching.
                if (lineRuns.Count >= 2)
                {
                    var columnXs = lineRuns.Select(r => (float)Math.Round(r.X, 0)).ToList();
                    candidateRows.Add(new TableRowCandidate { Y = lineY, ColumnXs = columnXs, Cells = lineRuns.Select(r => r.Text?.Trim() ?? "").ToList() });
                }
            }

            DetectTablesFromCandidates(candidateRows, info);
            return info;
        }

        /// <summary>
        /// The topmost row, with the highest y, becomes the header. Every row is padded with empty
        /// cells to the widest row, and pipes in cells are escaped. Fewer than two rows writes
        /// nothing.
        /// </summary>
        private void OutputMarkdownTable(StringBuilder markdown, StructureInfo structureInfo)
        {
            if (structureInfo.TableRows.Count < 2) return;

            var sortedRows = structureInfo.TableRows.OrderByDescending(r => r.Key).ToList();
            var colCount = sortedRows.Max(r => r.Value.Count);
            var headerRow = sortedRows[0].Value;

            markdown.Append("| ");
            for (int i = 0; i < colCount; i++)
            {
                var cell = i < headerRow.Count ? headerRow[i] : "";
                markdown.Append(cell.Replace("|", "\\|"));
                markdown.Append(" | ");
            }
            markdown.AppendLine();

            markdown.Append("|");
            for (int i = 0; i < colCount; i++) markdown.Append(" --- |");
            markdown.AppendLine();

            for (int i = 1; i < sortedRows.Count; i++)
            {
                var rowCells = sortedRows[i].Value;
                markdown.Append("| ");
                for (int j = 0; j < colCount; j++)
                {
                    var cell = j < rowCells.Count ? rowCells[j] : "";
                    markdown.Append(cell.Replace("|", "\\|"));
                    markdown.Append(" | ");
                }
                markdown.AppendLine();
            }
        }

        /// <summary>
        /// Rows are grouped by cell count, trying groups with more cells first. Within a group,
        /// rows join a seed row's cluster when at least two column positions lie within 20 units of
        /// it. The largest cluster of two or more becomes the only table, and no later group is
        /// tried. E.g. rows at 72/200/330 and 70/205/328 form one table.
        /// </summary>
        private void DetectTablesFromCandidates(List<TableRowCandidate> candidates, StructureInfo info)
        {
            if (candidates.Count < 2) return;

            var nonEmptyRows = candidates.Where(c => c.Cells.All(cell => !string.IsNullOrWhiteSpace(cell))).ToList();
            // Rows with blank cells are ignored unless that leaves fewer than two rows.
            if (nonEmptyRows.Count < 2) nonEmptyRows = candidates;

            var rowsByColumnCount = nonEmptyRows.GroupBy(c => c.ColumnXs.Count)
                .Where(g => g.Count() >= 2).OrderByDescending(g => g.Key).ThenByDescending(g => g.Count());

            foreach (var colGroup in rowsByColumnCount)
            {
                var sequences = colGroup.ToList();
                var consecutiveSequences = new List<List<TableRowCandidate>>();
                var processed = new HashSet<int>();

                for (int i = 0; i < sequences.Count; i++)
                {
                    if (processed.Contains(i)) continue;
                    var seq = new List<TableRowCandidate> { sequences[i] };
                    processed.Add(i);

                    for (int j = i + 1; j < sequences.Count; j++)
                    {
                        if (processed.Contains(j)) continue;
                        int matchCount = 0;
                        for (int k = 0; k < sequences[i].ColumnXs.Count && k < sequences[j].ColumnXs.Count; k++)
                            if (Math.Abs(sequences[i].ColumnXs[k] - sequences[j].ColumnXs[k]) < 20f) matchCount++;

                        // Each row joins at most one cluster, the first seed it matches.
                        if (matchCount >= 2) { seq.Add(sequences[j]); processed.Add(j); }
                    }
                    if (seq.Count >= 2) consecutiveSequences.Add(seq);
                }

                var bestSequence = consecutiveSequences.OrderByDescending(g => g.Count).FirstOrDefault();
                if (bestSequence != null && bestSequence.Count >= 2)
                {
                    foreach (var row in bestSequence.OrderByDescending(r => r.Y))
                        info.TableRows[row.Y] = row.Cells;
                    info.TableColumns = bestSequence[0].ColumnXs;
                    return;
                }
            }
        }

        /// <summary>
        /// Snaps each y to a multiple of tolerance and adds the run to an existing group keyed
        /// within tolerance, else starts a new group. E.g. with tolerance 3, y 700.4 snaps to 699
        /// and 701.2 to 702; a gap of 3 is not under 3, so they form separate lines.
        /// </summary>
        private Dictionary<float, List<TextRun>> GroupRunsByLine(List<TextRun> runs, float tolerance)
        {
            var groups = new Dictionary<float, List<TextRun>>();
            foreach (var run in runs)
            {
                var roundedY = (float)Math.Round(run.Y / tolerance) * tolerance;
                var existingKey = groups.Keys.FirstOrDefault(k => Math.Abs(k - roundedY) < tolerance);
                if (existingKey != 0 || groups.ContainsKey(0))
                {
                    if (Math.Abs(existingKey - roundedY) < tolerance) { groups[existingKey].Add(run); continue; }
                }
                groups[roundedY] = new List<TextRun> { run };
            }
            return groups;
        }

        /// <summary>
        /// Unknown names get flags guessed from the name itself, without caching; null or empty
        /// gives null.
        /// </summary>
        private FontInfo GetFontInfo(string fontName)
        {
            if (string.IsNullOrEmpty(fontName)) return null;
            if (_fontInfos.TryGetValue(fontName, out var info)) return info;
            return new FontInfo { BaseFontName = fontName, IsBold = IsBoldFont(fontName), IsItalic = IsItalicFont(fontName), IsMonospace = IsMonospaceFont(fontName) };
        }

        /// <summary>
        /// The base size is the most common rounded font size, 12 when no size is positive. A
        /// detected table is written first, and runs within 5 units of a table row's y are skipped
        /// afterwards, so table text appears once at the top. Every other run becomes a heading,
        /// list item, code span or block, or paragraph text with bold and italic markers, with code
        /// and list state carried across runs.
        /// </summary>
        private string ConvertToMarkdown(List<TextRun> runs)
        {
            if (runs == null || runs.Count == 0) return string.Empty;
            var markdown = new StringBuilder();
            var sizes = runs.Where(r => r.FontSize > 0).Select(r => r.FontSize).ToList();
            // E.g. sizes 10, 10, 10 and 18 give a base of 10, making the 18-point run a heading.
            var baseFontSize = sizes.Count > 0 ? (float)sizes.GroupBy(s => Math.Round(s)).OrderByDescending(g => g.Count()).First().Key : 12f;

            var structureInfo = DetectDocumentStructure(runs);
            TextRun prevRun = null;
            bool inCodeBlock = false, inListBlock = false;
            int currentListLevel = 0, tablesOutput = 0;

            if (structureInfo.TableRows.Count >= 2)
            {
                OutputMarkdownTable(markdown, structureInfo);
                tablesOutput = 1;
                markdown.AppendLine();
            }

            foreach (var run in runs)
            {
                if (string.IsNullOrWhiteSpace(run.Text)) continue;
                var text = run.Text.Trim();
                if (string.IsNullOrEmpty(text)) continue;
                // Skips table text already written, so each cell is output only once.
                if (tablesOutput > 0 && structureInfo.TableRows.Keys.Any(y => Math.Abs(y - run.Y) < 5)) continue;

                var roundedY = (float)Math.Round(run.Y, 1);
                bool matchesListItem = structureInfo.ListItems.Keys.Any(y => Math.Abs(y - roundedY) < 3);
                ListItemInfo listItem = null;
                if (matchesListItem)
                {
                    var matchedKey = structureInfo.ListItems.Keys.First(y => Math.Abs(y - roundedY) < 3);
                    listItem = structureInfo.ListItems[matchedKey];
                }

                if (matchesListItem && listItem != null)
                {
                    // The first item of a list starts on a fresh line and fixes the indent level
                    // for the whole list.
                    if (!inListBlock) { inListBlock = true; currentListLevel = listItem.Level; if (markdown.Length > 0 && !markdown.ToString().EndsWith("\n")) markdown.AppendLine(); }
                }
                else if (inListBlock && !matchesListItem)
                {
                    inListBlock = false; currentListLevel = 0;
                    if (!markdown.ToString().EndsWith("\n")) markdown.AppendLine();
                }

                if (run.StartsNewParagraph && markdown.Length > 0 && !inListBlock)
                {
                    if (inCodeBlock) { markdown.AppendLine("```"); inCodeBlock = false; }
                    markdown.AppendLine(); markdown.AppendLine();
                }
                else if (run.StartsNewLine && markdown.Length > 0)
                {
                    markdown.AppendLine();
                }

                int headingLevel = DetermineHeadingLevel(run.FontSize, baseFontSize);
                if (run.IsMonospace && !inCodeBlock)
                {
                    // Monospace text longer than 60 characters, or containing a newline, opens a
                    // fenced block; shorter text becomes an inline code span.
                    if (text.Length > 60 || text.Contains('\n')) { markdown.AppendLine(); markdown.AppendLine("```"); inCodeBlock = true; }
                    else { text = "`" + text + "`"; }
                }
                else if (!run.IsMonospace && inCodeBlock) { markdown.AppendLine("```"); inCodeBlock = false; }

                if (headingLevel > 0 && headingLevel <= 6)
                {
                    if (inCodeBlock) { markdown.AppendLine("```"); inCodeBlock = false; }
                    if (inListBlock) { inListBlock = false; currentListLevel = 0; }
                    if (markdown.Length > 0 && !markdown.ToString().EndsWith("\n\n"))
                    {
                        if (!markdown.ToString().EndsWith("\n")) markdown.AppendLine();
                        markdown.AppendLine();
                    }
                    markdown.Append(new string('#', headingLevel)); markdown.Append(" ");
                    markdown.AppendLine(text);
                }
                else if (!inCodeBlock)
                {
                    // A run becomes a new bullet only when its y differs from the previous run's
                    // by more than 2 units; runs on the same line extend that item.
                    bool isListItem = inListBlock && listItem != null && (prevRun == null || Math.Abs(run.Y - prevRun.Y) > 2);
                    string formattedText = text;
                    if (run.IsBold && run.IsItalic) formattedText = "***" + formattedText + "***";
                    else if (run.IsBold) formattedText = "**" + formattedText + "**";
                    else if (run.IsItalic) formattedText = "*" + formattedText + "*";

                    if (isListItem)
                    {
                        if (!markdown.ToString().EndsWith("\n")) markdown.AppendLine();
                        var indent = new string(' ', (currentListLevel - 1) * 2);
                        // Numbered items are always written "1. " whatever the source number; the
                        // level adds two spaces per level above 1.
                        if (listItem.IsNumbered) markdown.Append(indent + "1. ");
                        else markdown.Append(indent + "- ");
                        markdown.Append(formattedText);
                    }
                    else
                    {
                        // Adds a space unless the output already ends in a space, newline, "- " or
                        // ". ", or the text itself starts with a space.
                        if (prevRun != null && markdown.Length > 0 &&
                            !markdown.ToString().EndsWith(" ") && !markdown.ToString().EndsWith("\n") &&
                            !markdown.ToString().EndsWith("- ") && !markdown.ToString().EndsWith(". ") &&
                            !formattedText.StartsWith(" "))
                            markdown.Append(" ");
                        markdown.Append(formattedText);
                    }
                }
                else
                {
                    markdown.Append(text);
                }
                prevRun = run;
            }

            if (inCodeBlock) { markdown.AppendLine(); markdown.AppendLine("```"); }
            return CleanupMarkdown(markdown.ToString());
        }

        /// <summary>
        /// Only runs larger than the base can be headings: a ratio of 2.0 gives level 1, 1.7 level
        /// 2, 1.4 level 3, 1.2 level 4 and 1.1 level 5. E.g. base 10 and size 15 give level 3,
        /// while size 10.5 gives 0.
        /// </summary>
        private int DetermineHeadingLevel(float fontSize, float baseFontSize)
        {
            if (baseFontSize <= 0 || fontSize <= baseFontSize) return 0;
            var ratio = fontSize / baseFontSize;
            if (ratio >= 2.0f) return 1;
            if (ratio >= 1.7f) return 2;
            if (ratio >= 1.4f) return 3;
            if (ratio >= 1.2f) return 4;
            if (ratio >= 1.1f) return 5;
            return 0;
        }

        /// <summary>
        /// Normalizes line endings and caps newline runs at three. It removes empty bold, italic
        /// and code markers, tightens spacing next to "**", and deletes every character outside
        /// printable ASCII and Latin-1 except newline and tab.
        /// </summary>
        private string CleanupMarkdown(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return string.Empty;
            markdown = Regex.Replace(markdown, @"\r\n|\r", "\n");
            markdown = Regex.Replace(markdown, @"\n{4,}", "\n\n\n");
            markdown = Regex.Replace(markdown, @"\*\*\s+\*\*", " ");
            markdown = Regex.Replace(markdown, @"\*\s+\*", " ");
            markdown = Regex.Replace(markdown, @"\*\*\s*\*\*", "");
            markdown = Regex.Replace(markdown, @"\*\s*\*", "");
            markdown = Regex.Replace(markdown, @"`\s*`", "");
            markdown = Regex.Replace(markdown, @"\*\*\s+", "** ");
            markdown = Regex.Replace(markdown, @"\s+\*\*", " **");
            markdown = Regex.Replace(markdown, @"[^\x20-\x7E\xA0-\xFF\n\t]", "");
            return markdown.Trim();
        }

        // ==================== Content stream parsing ====================

        private string ExtractTextFromTextObject(string content, ref string currentFont)
        {
            // Collects one text object's strings grouped by operator kind, not stream order: "(…)
            // Tj", TJ arrays, quote operators each on a new line, hex Tj, then TJ arrays
            // containing hex.
            var sb = new StringBuilder();
            bool hasContent = false;

            var fontPattern = new Regex(@"/(\w+)\s+[\d.]+\s+Tf");
            var fontMatches = fontPattern.Matches(content);
            // Only the final Tf applies, so every string in the object is decoded with that font,
            // and it is passed back to the caller for the next object.
            if (fontMatches.Count > 0) currentFont = fontMatches[fontMatches.Count - 1].Groups[1].Value;

            // (text) Tj
            var simpleStringPattern = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*Tj");
            foreach (Match match in simpleStringPattern.Matches(content))
            {
                var decoded = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { if (hasContent) sb.Append(" "); sb.Append(decoded); hasContent = true; }
            }

            // [array] TJ
            var arrayStringPattern = new Regex(@"\[(.*?)\]\s*TJ", RegexOptions.Singleline);
            foreach (Match match in arrayStringPattern.Matches(content))
            {
                var decoded = ExtractTextFromTJArray(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { if (hasContent) sb.Append(" "); sb.Append(decoded); hasContent = true; }
            }

            // (string) '
            var quotePattern = new Regex(@"\(((?:\\.|[^()\\])*)\)\s*'");
            foreach (Match match in quotePattern.Matches(content))
            {
                var decoded = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { sb.AppendLine(); sb.Append(decoded); hasContent = true; }
            }

            // aw ac (string) "
            var doubleQuotePattern = new Regex(@"[\d.-]+\s+[\d.-]+\s+\(((?:\\.|[^()\\])*)\)\s*""");
            foreach (Match match in doubleQuotePattern.Matches(content))
            {
                var decoded = DecodeTextString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { sb.AppendLine(); sb.Append(decoded); hasContent = true; }
            }

            var hexPattern = new Regex(@"<([0-9A-Fa-f]+)>\s*Tj");
            foreach (Match match in hexPattern.Matches(content))
            {
                var decoded = DecodeHexString(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { if (hasContent) sb.Append(" "); sb.Append(decoded); hasContent = true; }
            }

            var hexArrayPattern = new Regex(@"\[([^\]]*<[0-9A-Fa-f]+>[^\]]*)\]\s*TJ", RegexOptions.Singleline);
            foreach (Match match in hexArrayPattern.Matches(content))
            {
                var decoded = ExtractTextFromTJArrayWithHex(match.Groups[1].Value, currentFont);
                if (!string.IsNullOrEmpty(decoded)) { if (hasContent) sb.Append(" "); sb.Append(decoded); hasContent = true; }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Joins the array's literal strings and turns large numeric adjustments into one space;
        /// e.g. "[(Hel) -20 (lo) -250 (World)]" gives "Hello World".
        /// </summary>
        private string ExtractTextFromTJArray(string arrayContent, string font)
        {
            var sb = new StringBuilder();
            var partPattern = new Regex(@"\(((?:\\.|[^()\\])*)\)|(-?\d+)");

            foreach (Match match in partPattern.Matches(arrayContent))
            {
                if (match.Groups[1].Success)
                {
                    var decoded = DecodeTextString(match.Groups[1].Value, font);
                    sb.Append(decoded);
                }
                else if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var adjustment))
                {
                    AppendTJSpacingIfNeeded(sb, adjustment);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same as ExtractTextFromTJArray, with hex strings decoded through DecodeHexString in
        /// array order.
        /// </summary>
        private string ExtractTextFromTJArrayWithHex(string arrayContent, string font)
        {
            var sb = new StringBuilder();
            var partPattern = new Regex(@"\(((?:\\.|[^()\\])*)\)|<([0-9A-Fa-f]+)>|(-?\d+)");

            foreach (Match match in partPattern.Matches(arrayContent))
            {
                if (match.Groups[1].Success)
                {
                    var decoded = DecodeTextString(match.Groups[1].Value, font);
                    sb.Append(decoded);
                }
                else if (match.Groups[2].Success)
                {
                    var decoded = DecodeHexString(match.Groups[2].Value, font);
                    sb.Append(decoded);
                }
                else if (match.Groups[3].Success && int.TryParse(match.Groups[3].Value, out var adjustment))
                {
                    AppendTJSpacingIfNeeded(sb, adjustment);
                }
            }

            return sb.ToString();
        }

        private void AppendTJSpacingIfNeeded(StringBuilder textBuilder, int adjustment)
        {
            // TJ values below about 100/1000 text units are kerning-style glyph spacing.
            // Larger offsets usually represent a deliberate word gap.
            if (Math.Abs(adjustment) < 100)
            {
                return;
            }

            // No space before the first glyph, and none when the text already ends in whitespace.
            if (textBuilder.Length == 0)
            {
                return;
            }

            if (!char.IsWhiteSpace(textBuilder[textBuilder.Length - 1]))
            {
                textBuilder.Append(" ");
            }
        }

        /// <summary>
        /// Unescapes a literal string and maps each code through DecodeCharacter. \n, \r, \t, \b
        /// and \f become control characters directly. Escaped parentheses, backslash and up to
        /// three octal digits go through the font mapping, and any other escaped character is kept
        /// as itself.
        /// </summary>
        private string DecodeTextString(string encoded, string font)
        {
            if (string.IsNullOrEmpty(encoded)) return string.Empty;

            var result = new StringBuilder();
            for (int i = 0; i < encoded.Length; i++)
            {
                if (encoded[i] == '\\' && i + 1 < encoded.Length)
                {
                    switch (encoded[i + 1])
                    {
                        case 'n': result.Append('\n'); i++; break;
                        case 'r': result.Append('\r'); i++; break;
                        case 't': result.Append('\t'); i++; break;
                        case 'b': result.Append('\b'); i++; break;
                        case 'f': result.Append('\f'); i++; break;
                        case '(': result.Append(DecodeCharacter('(', font)); i++; break;
                        case ')': result.Append(DecodeCharacter(')', font)); i++; break;
                        case '\\': result.Append(DecodeCharacter('\\', font)); i++; break;
                        default:
                            if (encoded[i + 1] >= '0' && encoded[i + 1] <= '7')
                            {
                                var octal = new StringBuilder();
                                var j = i + 1;
                                while (j < encoded.Length && j < i + 4 && encoded[j] >= '0' && encoded[j] <= '7') octal.Append(encoded[j++]);
                                // E.g. "\101" reads the octal digits 101, code 65, before mapping.
                                int value = Convert.ToInt32(octal.ToString(), 8);
                                result.Append(DecodeCharacter(value, font));
                                i = j - 1;
                            }
                            else
                            {
                                result.Append(encoded[i + 1]);
                                i++;
                            }
                            break;
                    }
                }
                else
                {
                    result.Append(DecodeCharacter(encoded[i], font));
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// A leading FEFF marks UTF-16BE text read in 4-digit units. Otherwise codes are 2 or 4
        /// digits, as GetHexCodeLength decides, and digits that do not fill a code are ignored;
        /// e.g. "41424" with 2-digit codes gives only 41 and 42.
        /// </summary>
        private string DecodeHexString(string hex, string font)
        {
            if (string.IsNullOrEmpty(hex)) return string.Empty;

            var result = new StringBuilder();
            if (hex.Length >= 4 && hex.StartsWith("FEFF", StringComparison.OrdinalIgnoreCase))
            {
                // UTF-16BE BOM must be skipped and decoded as 4-char code units, not preserved as literal FEFF.
                for (int i = 4; i < hex.Length - 3; i += 4)
                {
                    int charCode = Convert.ToInt32(hex.Substring(i, 4), 16);
                    result.Append((char)charCode);
                }
            }
            else
            {
                int hexCodeLen = GetHexCodeLength(font, hex);
                int lastValidOffset = hexCodeLen - 1;
                int i = 0;
                while (i < hex.Length - lastValidOffset)
                {
                    int charCode = Convert.ToInt32(hex.Substring(i, hexCodeLen), 16);
                    result.Append(DecodeCharacter(charCode, font));
                    i += hexCodeLen;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// With a ToUnicode map, any source code above 255 means 4-digit codes, else 2. Without
        /// one, strings of 8 or more digits in multiples of 4 are read in 4-digit units when more
        /// than 75% of groups start with "00". E.g. "0012003400560078" gives 4 and
        /// "00120034AB560078" (exactly 75%) gives 2.
        /// </summary>
        private int GetHexCodeLength(string font, string hex)
        {
            var resolvedFont = font;
            if (!string.IsNullOrEmpty(font) && !_toUnicodeMaps.ContainsKey(font) && _fontResourceToBaseFont.ContainsKey(font))
                resolvedFont = _fontResourceToBaseFont[font];

            if (!string.IsNullOrEmpty(resolvedFont) && _toUnicodeMaps.ContainsKey(resolvedFont))
            {
                var cmap = _toUnicodeMaps[resolvedFont];
                if (cmap.Keys.Any(k => k > 255)) return 4;
                return 2;
            }

            if (hex.Length % 4 == 0 && hex.Length >= 8)
            {
                int totalSegments = 0, zeroSegments = 0;
                for (int i = 0; i < hex.Length - 3; i += 4)
                {
                    totalSegments++;
                    if (hex[i] == '0' && hex[i + 1] == '0') zeroSegments++;
                }
                if (totalSegments > 0 && (double)zeroSegments / totalSegments > 0.75) return 4;
            }
            return 2;
        }

        /// <summary>
        /// Mapping order: the ToUnicode map, reached through the resource alias if needed, then a
        /// WinAnsi or MacRoman encoding registered under the exact font name. Then printable ASCII
        /// is kept, 128 to 255 go through Windows-1252, control codes become tab, newline, carriage
        /// return or a space, and anything else becomes one UTF-16 unit.
        /// </summary>
        private string DecodeCharacter(int charCode, string font)
        {
            var resolvedFont = font;
            if (!string.IsNullOrEmpty(font) && !_toUnicodeMaps.ContainsKey(font) && _fontResourceToBaseFont.ContainsKey(font))
                resolvedFont = _fontResourceToBaseFont[font];

            if (!string.IsNullOrEmpty(resolvedFont) && _toUnicodeMaps.ContainsKey(resolvedFont))
            {
                var cmap = _toUnicodeMaps[resolvedFont];
                if (cmap.ContainsKey(charCode)) return ((char)cmap[charCode]).ToString();
            }

            if (!string.IsNullOrEmpty(font) && _fontEncodings.ContainsKey(font))
            {
                var encoding = _fontEncodings[font];
                if (encoding == "/WinAnsiEncoding") return DecodeWinAnsi(charCode);
                if (encoding == "/MacRomanEncoding") return DecodeMacRoman(charCode);
            }

            if (charCode >= 32 && charCode < 127) return ((char)charCode).ToString();
            if (charCode >= 128 && charCode <= 255)
            {
                try { return Encoding.GetEncoding(1252).GetString(new byte[] { (byte)charCode }); }
                catch { return ((char)charCode).ToString(); }
            }
            if (charCode < 32)
            {
                if (charCode == 9) return "\t"; if (charCode == 10) return "\n";
                if (charCode == 13) return "\r"; return " ";
            }
            return ((char)charCode).ToString();
        }

        private string DecodeWinAnsi(int code)
        {
            try { return Encoding.GetEncoding(1252).GetString(new byte[] { (byte)code }); }
            catch { return ((char)code).ToString(); }
        }

        private string DecodeMacRoman(int code)
        {
            try { return Encoding.GetEncoding(10000).GetString(new byte[] { (byte)code }); }
            catch { return ((char)code).ToString(); }
        }

        /// <summary>
        /// Reads bfchar pairs and bfrange triples; a range maps consecutive codes to consecutive
        /// code points, e.g. "&lt;20&gt; &lt;22&gt; &lt;0041&gt;" maps 0x20 to 0x22 onto 0x41 to
        /// 0x43. Entries that fail to parse are skipped.
        /// </summary>
        private Dictionary<int, int> ParseToUnicodeCMap(string cmap)
        {
            var mappings = new Dictionary<int, int>();

            var bfCharBlocks = new Regex(@"beginbfchar\s*(.*?)\s*endbfchar", RegexOptions.Singleline);
            foreach (Match block in bfCharBlocks.Matches(cmap))
            {
                var entryPattern = new Regex(@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>");
                foreach (Match entry in entryPattern.Matches(block.Groups[1].Value))
                {
                    try
                    {
                        int src = Convert.ToInt32(entry.Groups[1].Value, 16);
                        int unicode = Convert.ToInt32(entry.Groups[2].Value, 16);
                        mappings[src] = unicode;
                    }
                    catch { }
                }
            }

            var bfRangeBlocks = new Regex(@"beginbfrange\s*(.*?)\s*endbfrange", RegexOptions.Singleline);
            foreach (Match block in bfRangeBlocks.Matches(cmap))
            {
                var entryPattern = new Regex(@"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>");
                foreach (Match entry in entryPattern.Matches(block.Groups[1].Value))
                {
                    try
                    {
                        int start = Convert.ToInt32(entry.Groups[1].Value, 16);
                        int end = Convert.ToInt32(entry.Groups[2].Value, 16);
                        int unicodeStart = Convert.ToInt32(entry.Groups[3].Value, 16);
                        // Later entries overwrite earlier ones for the same code.
                        for (int i = start; i <= end; i++) mappings[i] = unicodeStart + (i - start);
                    }
                    catch { }
                }
            }

            return mappings;
        }

        /// <summary>
        /// Used after a parsing exception. Every parenthesized literal in the raw file is decoded
        /// without a font and kept when mostly printable, then plain-text cleanup runs. Compressed
        /// streams are not decoded, so only uncompressed strings contribute.
        /// </summary>
        private string FallbackTextExtraction(bool? forceCaesarDecode = null)
        {
            try
            {
                var content = Encoding.GetEncoding("ISO-8859-1").GetString(_data);
                var sb = new StringBuilder();

                var stringLiterals = new Regex(@"\(([^()\\]*(?:\\.[^()\\]*)*)\)");
                foreach (Match match in stringLiterals.Matches(content))
                {
                    var decoded = DecodeTextString(match.Groups[1].Value, null);
                    if (IsLikelyText(decoded)) { sb.Append(decoded); sb.Append(" "); }
                }

                return CleanupExtractedText(sb.ToString(), forceCaesarDecode);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Needs at least two characters and 70% non-control ones, counting newline, carriage
        /// return and tab as printable; e.g. "ab" plus one control character scores 2/3 and is
        /// rejected.
        /// </summary>
        private bool IsLikelyText(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2) return false;
            int printableCount = 0, totalCount = text.Length;
            foreach (char c in text) { if (!char.IsControl(c) || c == '\n' || c == '\r' || c == '\t') printableCount++; }
            return (double)printableCount / totalCount >= 0.7;
        }

        /// <summary>
        /// Whitespace and newline runs are squeezed and control characters removed before Caesar
        /// scoring; spaced-out letters are joined only after it, so the cipher check sees text
        /// close to its extracted form.
        /// </summary>
        private string CleanupExtractedText(string text, bool? forceCaesarDecode = null)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            text = Regex.Replace(text, @"[ \t]+", " ");
            text = Regex.Replace(text, @"\r\n|\r|\n", "\n");
            text = Regex.Replace(text, @"\n{3,}", "\n\n");
            text = RemoveUnsupportedControlCharacters(text);
            text = ApplyCaesarDecoding(text, forceCaesarDecode);
            text = CollapseSpacedLetterRuns(text);
            return text.Trim();
        }

        /// <summary>
        /// false leaves text as is; true always shifts letters back three and normalizes; null
        /// decodes only when ShouldPreferCaesarDecodedText finds a shifted version better.
        /// </summary>
        private string ApplyCaesarDecoding(string text, bool? forceCaesarDecode)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (forceCaesarDecode == false)
            {
                return text;
            }

            if (forceCaesarDecode == true)
            {
                return NormalizeDecodedCipherText(DecodeCaesarCipher(text, shift: 3));
            }

            if (ShouldPreferCaesarDecodedText(text, out var decoded))
            {
                return decoded;
            }

            return text;
        }

        /// <summary>
        /// Joins runs of four or more single letters separated by whitespace, e.g. "H e l l o"
        /// becomes "Hello", while a three-letter run such as "a b c" stays.
        /// </summary>
        private string CollapseSpacedLetterRuns(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return Regex.Replace(
                text,
                @"(?<!\p{L})(?:\p{L}\s+){3,}\p{L}(?!\p{L})",
                match => Regex.Replace(match.Value, @"\s+", string.Empty));
        }

        /// <summary>
        /// Text under 20 characters is never decoded, and the better of the two shifts must not
        /// lose common words. Text that looks ciphered needs more common words and readability no
        /// lower; other text needs more common words and a readability gain of at least 5. decoded
        /// is set even when false is returned.
        /// </summary>
        private bool ShouldPreferCaesarDecodedText(string text, out string decoded)
        {
            decoded = text;
            if (string.IsNullOrWhiteSpace(text) || text.Length < 20)
            {
                return false;
            }

            decoded = GetBestCaesarDecodedText(text);

            var originalReadability = ScoreTextReadability(text);
            var decodedReadability = ScoreTextReadability(decoded);
            var originalCommonWords = CountReadabilityCommonWords(text);
            var decodedCommonWords = CountReadabilityCommonWords(decoded);
            // Either signal is enough to lower the bar for accepting the decoded form.
            var indicatesCipher = ContainsCipherIndicators(text) || ContainsShiftedCommonWords(text);

            if (decodedCommonWords < originalCommonWords)
            {
                return false;
            }

            if (indicatesCipher)
            {
                return decodedCommonWords > originalCommonWords && decodedReadability >= originalReadability;
            }

            return decodedReadability > originalReadability + 3 &&
                   decodedCommonWords > originalCommonWords &&
                   decodedReadability >= originalReadability + 5;
        }

        /// <summary>
        /// Compares shift 3 (letters back) with shift -3 (letters forward): more common words wins,
        /// ties go to readability, and full ties keep shift 3.
        /// </summary>
        private string GetBestCaesarDecodedText(string text)
        {
            var preferred = NormalizeDecodedCipherText(DecodeCaesarCipher(text, shift: 3));
            var inverse = NormalizeDecodedCipherText(DecodeCaesarCipher(text, shift: -3));

            var preferredCommonWords = CountReadabilityCommonWords(preferred);
            var inverseCommonWords = CountReadabilityCommonWords(inverse);
            if (inverseCommonWords != preferredCommonWords)
            {
                return inverseCommonWords > preferredCommonWords ? inverse : preferred;
            }

            return ScoreTextReadability(inverse) > ScoreTextReadability(preferred) ? inverse : preferred;
        }

        /// <summary>
        /// Signals from capital letters: three or more all-caps words of 5+ letters, or three or
        /// more 4+ tokens of capitals, digits or "/()%". Any run of three spaced single capitals
        /// also counts, as does mostly uppercase text with at least two long all-caps words.
        /// </summary>
        private bool ContainsCipherIndicators(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var allUpperTokenCount = Regex.Matches(text, @"\b[A-Z]{5,}\b").Count;
            var mixedTokenCount = Regex.Matches(text, @"\b[0-9A-Z/()%]{4,}\b").Count;
            var spacedLetterRunCount = Regex.Matches(text, @"\b(?:[A-Z]\s+){2,}[A-Z]\b").Count;
            var upperCount = text.Count(char.IsUpper);
            var letterCount = text.Count(char.IsLetter);
            var uppercaseRatio = letterCount == 0 ? 0d : upperCount / (double)letterCount;

            return allUpperTokenCount >= 3 ||
                   mixedTokenCount >= 3 ||
                   spacedLetterRunCount >= 1 ||
                   (uppercaseRatio > 0.75 && allUpperTokenCount >= 2);
        }

        /// <summary>
        /// Builds a set from up to 200 distinct words and counts list words present shifted by +3
        /// or -3; three hits suggest shifted text. E.g. "and" shifted by +3 is "dqg".
        /// </summary>
        private static bool ContainsShiftedCommonWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var words = Regex.Matches(text, @"\b[\p{L}]{2,}\b")
                .Cast<Match>()
                .Select(match => match.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(200)
                .ToList();

            if (words.Count == 0)
            {
                return false;
            }

            var wordSet = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
            var matches = ReadabilityCommonWords.Count(word =>
                wordSet.Contains(ShiftAsciiWord(word, 3)) ||
                wordSet.Contains(ShiftAsciiWord(word, -3)));

            return matches >= 3;
        }

        /// <summary>
        /// Shifts ASCII letters forward with wrap-around and leaves all else; e.g. "xyz" with 3
        /// gives "abc".
        /// </summary>
        private static string ShiftAsciiWord(string word, int shift)
        {
            if (string.IsNullOrEmpty(word))
            {
                return word;
            }

            var chars = new StringBuilder(word.Length);
            foreach (var c in word)
            {
                if (c >= 'a' && c <= 'z')
                {
                    chars.Append((char)(((c - 'a' + shift + 26) % 26) + 'a'));
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    chars.Append((char)(((c - 'A' + shift + 26) % 26) + 'A'));
                }
                else
                {
                    chars.Append(c);
                }
            }

            return chars.ToString();
        }

        /// <summary>
        /// Joins spaced letters, then repeatedly merges lone capitals into neighbouring capital
        /// runs until nothing changes; e.g. "H ELLO W ORLD" becomes "HELLO WORLD".
        /// </summary>
        private string NormalizeDecodedCipherText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            text = CollapseSpacedLetterRuns(text);

            string previous;
            do
            {
                previous = text;
                text = Regex.Replace(text, @"\b([A-Z])\s+([A-Z]{2,})\b", "$1$2");
                text = Regex.Replace(text, @"\b([A-Z]{2,})\s+([A-Z])\b", "$1$2");
                text = Regex.Replace(text, @"\b([A-Z])\s+([A-Z])\b", "$1$2");
            }
            while (!string.Equals(previous, text, StringComparison.Ordinal));

            // The merging can glue whole words together, so long capital runs are split back into
            // words here.
            text = RestoreWordBoundariesInCipherRuns(text);
            return text;
        }

        /// <summary>
        /// Each run of 8 to 220 capitals is offered to TrySegmentCipherToken; runs it cannot split,
        /// and lowercase or mixed-case words, stay as they are.
        /// </summary>
        private string RestoreWordBoundariesInCipherRuns(string text)
        {
            return Regex.Replace(
                text,
                @"\b[A-Z]{8,220}\b",
                match =>
                {
                    return TrySegmentCipherToken(match.Value, out var segmented)
                        ? segmented
                        : match.Value;
                });
        }

        /// <summary>
        /// Tokens over 80 letters go to TrySegmentLongCipherToken. Otherwise the whole token is
        /// tried, then the token minus one or two trailing letters kept as a separate tail. The
        /// first split that beats the unsplit score by 8 or its readability by 5 is accepted.
        /// Caches are shared across these attempts.
        /// </summary>
        private bool TrySegmentCipherToken(string token, out string segmented)
        {
            segmented = token;
            if (string.IsNullOrWhiteSpace(token) || token.Length < 8 || token.Length > 220)
            {
                return false;
            }

            var scoreCache = new Dictionary<string, int>(StringComparer.Ordinal);
            var readabilityCache = new Dictionary<string, int>(StringComparer.Ordinal);

            if (token.Length > 80)
            {
                return TrySegmentLongCipherToken(
                    token,
                    scoreCache,
                    readabilityCache,
                    out segmented);
            }

            var originalScore = ScoreCipherTokenSegment(token, scoreCache, readabilityCache);
            var originalReadability = ScoreTextReadabilityCached(token, readabilityCache);

            // E.g. a 12-letter token is tried whole, then as 11 letters plus 1, then 10 plus 2.
            for (var baseTailLength = 0; baseTailLength <= 2; baseTailLength++)
            {
                var baseLength = token.Length - baseTailLength;
                if (baseLength < 8)
                {
                    break;
                }

                var baseToken = token.Substring(0, baseLength);
                var baseTail = token.Substring(baseLength);

                if (!TrySegmentCipherTokenCore(
                    baseToken,
                    scoreCache,
                    readabilityCache,
                    out var baseSegmented,
                    out var baseSegmentedScore))
                {
                    continue;
                }

                var baseSegmentedReadability = ScoreTextReadabilityCached(baseSegmented, readabilityCache);
                // Either gain is enough; the tail is appended after a space.
                if (baseSegmentedScore - originalScore >= 8 ||
                    baseSegmentedReadability - originalReadability >= 5)
                {
                    segmented = baseTailLength == 0
                        ? baseSegmented
                        : $"{baseSegmented} {baseTail}";
                    return true;
                }
            }

            segmented = token;
            return false;
        }

        /// <summary>
        /// MD5 over the 32-byte padded empty password, /O, /P as four little-endian bytes, the
        /// first document id, and, from revision 4 with unencrypted metadata, four 0xFF bytes.
        /// Revisions 3 and 4 then rehash the first keyLength bytes 50 times. Returns null for
        /// revisions other than 2, 3 and 4.
        /// </summary>
        private static byte[] ComputeStandardFileKey(byte[] ownerKey, int permissions, byte[] documentId, int revision, int keyLength, bool encryptMetadata)
        {
            if (ownerKey == null || documentId == null || keyLength <= 0)
            {
                return null;
            }

            if (revision != 2 && revision != 3 && revision != 4)
            {
                return null;
            }

            var paddedEmptyPassword = PadPassword(Array.Empty<byte>());
            var buffer = new byte[paddedEmptyPassword.Length + ownerKey.Length + 4 + documentId.Length + ((revision >= 4 && !encryptMetadata) ? 4 : 0)];
            var offset = 0;
            Buffer.BlockCopy(paddedEmptyPassword, 0, buffer, offset, paddedEmptyPassword.Length);
            offset += paddedEmptyPassword.Length;
            Buffer.BlockCopy(ownerKey, 0, buffer, offset, ownerKey.Length);
            offset += ownerKey.Length;
            // /P is signed, so negative permission values are written as their two's-complement
            // bytes.
            WriteInt32LittleEndian(buffer, offset, permissions);
            offset += 4;
            Buffer.BlockCopy(documentId, 0, buffer, offset, documentId.Length);
            offset += documentId.Length;

            // Four 0xFF bytes are appended only from revision 4 when metadata is not encrypted,
            // matching the extra space reserved in the buffer above.
            if (revision >= 4 && !encryptMetadata)
            {
                buffer[offset++] = 0xFF;
                buffer[offset++] = 0xFF;
                buffer[offset++] = 0xFF;
                buffer[offset] = 0xFF;
            }

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(buffer);
                // Revision 2 keeps the single hash; later revisions hash the key-length prefix 50
                // more times.
                if (revision >= 3)
                {
                    for (var i = 0; i < 50; i++)
                    {
                        hash = md5.ComputeHash(hash.Take(keyLength).ToArray());
                    }
                }

                var result = new byte[keyLength];
                Array.Copy(hash, result, keyLength);
                return result;
            }
        }

        /// <summary>
        /// Revision 2: RC4 of the padding with the key must equal /U. Revisions 3 and 4: MD5 of the
        /// padding and document id, RC4 with the key, then 19 more RC4 passes with the key XORed
        /// with 1 to 19, compared with the first 16 bytes of /U. A match means the empty password
        /// opens the file.
        /// </summary>
        private static bool ValidateStandardUserPassword(byte[] fileKey, byte[] userKey, byte[] documentId, int revision)
        {
            if (fileKey == null || userKey == null || documentId == null)
            {
                return false;
            }

            if (revision == 2)
            {
                var expected = ApplyRc4(fileKey, PasswordPadding);
                return BytesEqual(expected, userKey, expected.Length);
            }

            if (revision == 3 || revision == 4)
            {
                byte[] hash;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var combined = new byte[PasswordPadding.Length + documentId.Length];
                    Buffer.BlockCopy(PasswordPadding, 0, combined, 0, PasswordPadding.Length);
                    Buffer.BlockCopy(documentId, 0, combined, PasswordPadding.Length, documentId.Length);
                    hash = md5.ComputeHash(combined);
                }

                hash = ApplyRc4(fileKey, hash);
                for (var i = 1; i <= 19; i++)
                {
                    hash = ApplyRc4(XorKey(fileKey, i), hash);
                }

                return BytesEqual(hash, userKey, 16);
            }

            return false;
        }

        /// <summary>
        /// MD5 of the file key, the low three bytes of the object number and the low two of the
        /// generation (little-endian), plus four fixed salt bytes for AES. The result keeps key
        /// length + 5 bytes, at most 16; e.g. a 5-byte file key gives a 10-byte object key.
        /// </summary>
        private static byte[] BuildObjectKey(byte[] fileKey, int objectNumber, int generationNumber, bool useAesSalt)
        {
            if (fileKey == null || fileKey.Length == 0)
            {
                return null;
            }

            var buffer = new byte[fileKey.Length + 5 + (useAesSalt ? 4 : 0)];
            Buffer.BlockCopy(fileKey, 0, buffer, 0, fileKey.Length);
            var offset = fileKey.Length;
            buffer[offset++] = unchecked((byte)(objectNumber & 0xFF));
            buffer[offset++] = unchecked((byte)((objectNumber >> 8) & 0xFF));
            buffer[offset++] = unchecked((byte)((objectNumber >> 16) & 0xFF));
            buffer[offset++] = unchecked((byte)(generationNumber & 0xFF));
            buffer[offset++] = unchecked((byte)((generationNumber >> 8) & 0xFF));

            if (useAesSalt)
            {
                buffer[offset++] = 0x73;
                buffer[offset++] = 0x41;
                buffer[offset++] = 0x6C;
                buffer[offset] = 0x54;
            }

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(buffer);
                var result = new byte[Math.Min(fileKey.Length + 5, 16)];
                Array.Copy(hash, result, result.Length);
                return result;
            }
        }

        /// <summary>
        /// Key schedule over 256 states, then XOR with the keystream; the same call encrypts and
        /// decrypts. A null or empty key returns the data unchanged.
        /// </summary>
        private static byte[] ApplyRc4(byte[] key, byte[] data)
        {
            if (key == null || key.Length == 0 || data == null)
            {
                return data;
            }

            var state = new byte[256];
            for (var i = 0; i < state.Length; i++)
            {
                state[i] = unchecked((byte)i);
            }

            var j = 0;
            for (var i = 0; i < state.Length; i++)
            {
                j = (j + state[i] + key[i % key.Length]) & 0xFF;
                var swap = state[i];
                state[i] = state[j];
                state[j] = swap;
            }

            var output = new byte[data.Length];
            var x = 0;
            j = 0;
            for (var n = 0; n < data.Length; n++)
            {
                x = (x + 1) & 0xFF;
                j = (j + state[x]) & 0xFF;
                var swap = state[x];
                state[x] = state[j];
                state[j] = swap;
                var keyByte = state[(state[x] + state[j]) & 0xFF];
                output[n] = unchecked((byte)(data[n] ^ keyByte));
            }

            return output;
        }

        /// <summary>
        /// The first 16 bytes are the IV, the rest CBC ciphertext with PKCS#7 padding. Data of 16
        /// bytes or fewer, or any failure, returns null so the caller keeps the original bytes.
        /// </summary>
        private static byte[] TryDecryptAesV2(byte[] key, byte[] data)
        {
            if (key == null || key.Length == 0 || data == null || data.Length <= 16)
            {
                return null;
            }

            try
            {
                var iv = new byte[16];
                Array.Copy(data, 0, iv, 0, iv.Length);
                var encrypted = new byte[data.Length - iv.Length];
                Array.Copy(data, iv.Length, encrypted, 0, encrypted.Length);

                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Takes up to 32 password bytes and fills the rest from the start of PasswordPadding; an
        /// empty password gives the padding itself.
        /// </summary>
        private static byte[] PadPassword(byte[] password)
        {
            var result = new byte[32];
            var length = password != null ? Math.Min(password.Length, 32) : 0;
            if (length > 0)
            {
                Buffer.BlockCopy(password, 0, result, 0, length);
            }

            if (length < 32)
            {
                Buffer.BlockCopy(PasswordPadding, 0, result, length, 32 - length);
            }

            return result;
        }

        /// <summary>
        /// E.g. key bytes 0x10 0x20 with value 3 give 0x13 0x23.
        /// </summary>
        private static byte[] XorKey(byte[] key, int value)
        {
            var result = new byte[key.Length];
            for (var i = 0; i < key.Length; i++)
            {
                result[i] = unchecked((byte)(key[i] ^ value));
            }

            return result;
        }

        /// <summary>
        /// Compares only the first count bytes; arrays shorter than count are unequal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right, int count)
        {
            if (left == null || right == null || left.Length < count || right.Length < count)
            {
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// E.g. 0x01020304 is written as 04 03 02 01.
        /// </summary>
        private static void WriteInt32LittleEndian(byte[] buffer, int offset, int value)
        {
            buffer[offset] = unchecked((byte)(value & 0xFF));
            buffer[offset + 1] = unchecked((byte)((value >> 8) & 0xFF));
            buffer[offset + 2] = unchecked((byte)((value >> 16) & 0xFF));
            buffer[offset + 3] = unchecked((byte)((value >> 24) & 0xFF));
        }

        /// <summary>
        /// Splits only a leading slice of 80, 72, 64, 56, 48 or 40 letters, skipping lengths within
        /// 4 of the token's length, and appends the rest unsplit. The first slice whose split gains
        /// 8 score or 5 readability is accepted, and slices scored impossible are skipped.
        /// </summary>
        private bool TrySegmentLongCipherToken(
            string token,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache,
            out string segmented)
        {
            segmented = token;

            foreach (var splitLength in new[] { 80, 72, 64, 56, 48, 40 })
            {
                if (token.Length <= splitLength + 4)
                {
                    continue;
                }

                var baseToken = token.Substring(0, splitLength);
                var beforeScore = ScoreCipherTokenSegment(baseToken, scoreCache, readabilityCache);
                if (beforeScore == int.MinValue)
                {
                    continue;
                }

                if (!TrySegmentCipherTokenCore(
                    baseToken,
                    scoreCache,
                    readabilityCache,
                    out var baseSegmented,
                    out var baseSegmentedScore))
                {
                    continue;
                }

                var baseSegmentedReadability = ScoreTextReadabilityCached(baseSegmented, readabilityCache);
                if (baseSegmentedScore - beforeScore >= 8 ||
                    baseSegmentedReadability - ScoreTextReadabilityCached(baseToken, readabilityCache) >= 5)
                {
                    var tail = token.Substring(splitLength);
                    segmented = $"{baseSegmented} {tail}";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses a fresh memo per token; success needs at least two words and a result different
        /// from the input.
        /// </summary>
        private bool TrySegmentCipherTokenCore(
            string token,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache,
            out string segmented,
            out int segmentedScore)
        {
            var memo = new Dictionary<string, CipherSegmentationResult>(StringComparer.Ordinal);
            var best = GetBestCipherSegmentation(token, memo, scoreCache, readabilityCache);
            segmented = best.Text;
            segmentedScore = best.Score;
            return best.WordCount >= 2 && !string.Equals(segmented, token, StringComparison.Ordinal);
        }

        /// <summary>
        /// Memoized recursive split. The token as one word scores ScoreCipherTokenSegment, and each
        /// split point from 2 to length − 2 scores left + right − 6. A split must beat the current
        /// best by a bonus to replace it.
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

            var singleScore = ScoreCipherTokenSegment(token, scoreCache, readabilityCache);
            var best = new CipherSegmentationResult(token, singleScore, 1);
            // The bonus is 7 when the unsplit token already reads well, else 3; e.g. a single
            // score of 10 against pieces of 12 and 10 (composed 16) splits only with bonus 3.
            var splitBonus = ScoreTextReadabilityCached(token, readabilityCache) >= 7 ? 7 : 3;

            for (var splitIndex = 2; splitIndex <= token.Length - 2; splitIndex++)
            {
                // Skips split points where both sides exceed 18 letters, which bounds the search.
                if (splitIndex > 18 && token.Length - splitIndex > 18)
                {
                    continue;
                }

                var left = token.Substring(0, splitIndex);
                var right = token.Substring(splitIndex);

                var leftResult = GetBestCipherSegmentation(left, cache, scoreCache, readabilityCache);
                var rightResult = GetBestCipherSegmentation(right, cache, scoreCache, readabilityCache);
                if (leftResult.Score == int.MinValue || rightResult.Score == int.MinValue)
                {
                    continue;
                }

                // The −6 per join favours fewer, longer words.
                var composedScore = leftResult.Score + rightResult.Score - 6;
                if (composedScore > best.Score + splitBonus)
                {
                    best = new CipherSegmentationResult(
                        $"{leftResult.Text} {rightResult.Text}",
                        composedScore,
                        leftResult.WordCount + rightResult.WordCount);
                }
            }

            cache[token] = best;
            return best;
        }

        /// <summary>
        /// Cached word score with int.MinValue as impossible: length under 2 or over 220, no vowels
        /// (Y counts), a consonant run over 4, or two letters without readability. Otherwise points
        /// for length peaking at 7 to 8, a plausible vowel ratio, readability capped at 10,
        /// vowel-consonant alternation and a common final letter, minus penalties for long vowel
        /// runs, four-consonant runs, Q without U and heavy clusters at either end.
        /// </summary>
        private int ScoreCipherTokenSegment(
            string segment,
            Dictionary<string, int> scoreCache,
            Dictionary<string, int> readabilityCache)
        {
            if (scoreCache.TryGetValue(segment, out var cachedScore))
            {
                return cachedScore;
            }

            if (string.IsNullOrWhiteSpace(segment) || segment.Length < 2 || segment.Length > 220)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var readability = ScoreTextReadabilityCached(segment, readabilityCache);
            var vowelCount = segment.Count(IsLikelyWordVowel);
            if (vowelCount == 0)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var maxConsonantRun = GetLongestLetterRun(segment, c => !IsLikelyWordVowel(c));
            if (maxConsonantRun > 4)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            if (segment.Length == 2 && readability == 0)
            {
                scoreCache[segment] = int.MinValue;
                return int.MinValue;
            }

            var lengthScore = 0;
            switch (segment.Length)
            {
                case 2:
                    lengthScore += 1; break;
                case 3:
                    lengthScore += 3; break;
                case 4:
                    lengthScore += 5; break;
                case 5:
                    lengthScore += 8; break;
                case 6:
                    lengthScore += 9; break;
                case 7:
                    lengthScore += 10; break;
                case 8:
                    lengthScore += 10; break;
                case 9:
                    lengthScore += 9; break;
                case 10:
                    lengthScore += 8; break;
                case 11:
                    lengthScore += 7; break;
                case 12:
                    lengthScore += 6; break;
                default:
                    // Beyond 12 letters the score drops by 2 per letter down to −8; e.g. 14
                    // letters give 2.
                    lengthScore += Math.Max(-8, 6 - ((segment.Length - 12) * 2)); break;
            }

            // E.g. "WORLD" has one vowel in five, a ratio of 0.2, which gives +2.
            var vowelRatio = vowelCount / (double)segment.Length;
            if (vowelRatio >= 0.25 && vowelRatio <= 0.65) lengthScore += 5;
            else if (vowelRatio >= 0.15 && vowelRatio <= 0.80) lengthScore += 2;
            else lengthScore -= 6;

            if (GetLongestLetterRun(segment, IsLikelyWordVowel) >= 4) lengthScore -= 4;
            if (maxConsonantRun == 4) lengthScore -= 5;
            if (segment.Length >= 5 && !HasInteriorVowel(segment)) lengthScore -= 4;
            if (segment.Length >= 5 && vowelCount == 1) lengthScore -= 2;
            if (HasInvalidQSequence(segment)) lengthScore -= 8;

            if (GetLeadingLetterRun(segment, c => !IsLikelyWordVowel(c)) > 2) lengthScore -= 4;
            if (GetTrailingLetterRun(segment, c => !IsLikelyWordVowel(c)) > 3) lengthScore -= 3;

            lengthScore += Math.Min(10, readability);
            lengthScore += Math.Min(3, CountVowelConsonantTransitions(segment) / 2);

            var tail = segment[segment.Length - 1];
            // A last letter from this set adds one point.
            if ("AEIOUYNRSTLMD".IndexOf(tail) >= 0) lengthScore += 1;

            scoreCache[segment] = lengthScore;
            return lengthScore;
        }

        /// <summary>
        /// Caches ScoreTextReadability per string for the duration of one token's segmentation.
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
        /// Y counts as a vowel for every scoring rule.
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
        /// Longest run of characters matching predicate; e.g. consonants in "STRENGTH" give 4.
        /// </summary>
        private int GetLongestLetterRun(string text, Func<char, bool> predicate)
        {
            var best = 0;
            var current = 0;

            foreach (var c in text)
            {
                if (predicate(c))
                {
                    current++;
                    if (current > best)
                    {
                        best = current;
                    }
                }
                else
                {
                    current = 0;
                }
            }

            return best;
        }

        /// <summary>
        /// Count of matching characters before the first non-match.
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
        /// Count of matching characters after the last non-match.
        /// </summary>
        private int GetTrailingLetterRun(string text, Func<char, bool> predicate)
        {
            var count = 0;
            for (var i = text.Length - 1; i >= 0; i--)
            {
                if (!predicate(text[i]))
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Ignores the first and last letters; e.g. "ABCDE" has none.
        /// </summary>
        private bool HasInteriorVowel(string segment)
        {
            for (var i = 1; i < segment.Length - 1; i++)
            {
                if (IsLikelyWordVowel(segment[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uppercase only: a Q at the end, or not followed by U, flags the segment.
        /// </summary>
        private bool HasInvalidQSequence(string segment)
        {
            for (var i = 0; i < segment.Length; i++)
            {
                if (segment[i] == 'Q')
                {
                    if (i == segment.Length - 1 || segment[i + 1] != 'U')
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// E.g. "HELLO" has three vowel-consonant changes.
        /// </summary>
        private int CountVowelConsonantTransitions(string segment)
        {
            var transitions = 0;
            for (var i = 1; i < segment.Length; i++)
            {
                if (IsLikelyWordVowel(segment[i]) != IsLikelyWordVowel(segment[i - 1]))
                {
                    transitions++;
                }
            }

            return transitions;
        }

        /// <summary>
        /// Drops control characters other than newline, carriage return and tab.
        /// </summary>
        private string RemoveUnsupportedControlCharacters(string text)
        {
            var chars = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (!char.IsControl(c) || c == '\n' || c == '\r' || c == '\t')
                {
                    chars.Append(c);
                }
            }

            return chars.ToString();
        }

        /// <summary>
        /// Counts every occurrence, not distinct words; e.g. "the cat and the dog" counts 3.
        /// </summary>
        private static int CountReadabilityCommonWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            var wordCount = 0;
            foreach (Match match in Regex.Matches(text, @"\b[\p{L}]{2,}\b"))
            {
                if (ReadabilityCommonWords.Contains(match.Value))
                {
                    wordCount++;
                }
            }

            return wordCount;
        }

        /// <summary>
        /// Twice the words of 4+ letters, plus 5 per common word, minus 1 per single letter and 2
        /// per replacement character. E.g. "Hello world x" scores 4 + 10 − 1 = 13.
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

            var longWords = words.Count(word => word.Length >= 4);
            var commonWords = CountReadabilityCommonWords(text);
            var singleLetters = Regex.Matches(text, @"\b[\p{L}]\b").Count;
            var suspiciousChars = text.Count(c => c == '\uFFFD' || c == '\uFFFD');

            return (longWords * 2) + (commonWords * 5) - singleLetters - (suspiciousChars * 2);
        }

        private bool IsCaesarEncoded(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 20) return false;

            int indicators = 0, totalChecks = 0;
            string[] commonWords = { "wkh", "dqg", "lqj", "wlrq", "lv", "iru", "zlwk" };
            var lowerText = text.ToLowerInvariant();

            foreach (var word in commonWords) { totalChecks++; if (lowerText.Contains(word)) indicators++; }

            var caesarPattern = new Regex(@"[0-9'\""\(\)][A-Z]{2,}");
            if (caesarPattern.Matches(text).Count >= 2) indicators += 2;

            totalChecks += 2;
            int hCount = text.Count(c => c == 'H' || c == 'h'), wCount = text.Count(c => c == 'W' || c == 'w');
            int letterCount = text.Count(char.IsLetter);
            if (letterCount > 50)
            {
                totalChecks += 2;
                if ((double)hCount / letterCount > 0.10) indicators++;
                if ((double)wCount / letterCount > 0.07) indicators++;
            }

            return totalChecks > 0 && (double)indicators / totalChecks >= 0.3;
        }

        /// <summary>
        /// Shift 3 moves letters back three places, e.g. "Khoor" becomes "Hello".
        /// </summary>
        private string DecodeCaesarCipher(string text, int shift = 3)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                result.Append(DecodeCaesarChar(c, shift));
            }
            return result.ToString();
        }

        /// <summary>
        /// Beyond letters, characters "$" through "=" are raised by 29 into "A" through "Z", e.g.
        /// "$" becomes "A" and "&amp;" becomes "C"; this offset does not depend on shift.
        /// </summary>
        private char DecodeCaesarChar(char c, int shift)
        {
            if (c >= 'A' && c <= 'Z') return (char)(((c - 'A' - shift + 26) % 26) + 'A');
            if (c >= 'a' && c <= 'z') return (char)(((c - 'a' - shift + 26) % 26) + 'a');
            if (c >= '!' && c < 'A') { int shifted = c + 29; if (shifted >= 65 && shifted <= 90) return (char)shifted; }
            if (c >= '[' && c <= '`') { int shifted = c - 26 + 'a' - '['; if (shifted >= 97 && shifted <= 122) return (char)shifted; }
            return c;
        }

        /// <summary>
        /// Letters move back by shift and "$" through "=" map to "A" through "Z", as in
        /// DecodeCaesarChar.
        /// </summary>
        public static string DecodeCaesar(string text, int shift = 3)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (c >= 'A' && c <= 'Z') result.Append((char)(((c - 'A' - shift + 26) % 26) + 'A'));
                else if (c >= 'a' && c <= 'z') result.Append((char)(((c - 'a' - shift + 26) % 26) + 'a'));
                else if (c >= '!' && c < 'A') { int shifted = c + 29; if (shifted >= 65 && shifted <= 90) result.Append((char)shifted); else result.Append(c); }
                else result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Returns the first token after key: a name with its slash, a parenthesized string or a
        /// bare token; e.g. "/BaseFont /Helvetica-Bold" gives "/Helvetica-Bold".
        /// </summary>
        private string ExtractValue(string content, string key)
        {
            var pattern = new Regex(Regex.Escape(key) + @"\s*(/[^\s<>\[\]\(\)\{\}/%]+|\([^)]*\)|[^\s<>\[\]\(\)\{\}/%]+)");
            var match = pattern.Match(content);
            if (!match.Success) return null;
            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// "key n g R" reads the referenced object, which should hold a bare integer, else its
        /// first number is used; e.g. "/Length 8 0 R" with object "8 0" holding 1234 gives 1234.
        /// Otherwise "key integer" is read, and -1 means neither form matched.
        /// </summary>
        private int ExtractIntValue(string content, string key)
        {
            var refPattern = new Regex(Regex.Escape(key) + @"\s+(-?\d+)\s+(-?\d+)\s+R");
            var refMatch = refPattern.Match(content);
            if (refMatch.Success)
            {
                var refKey = refMatch.Groups[1].Value + " " + refMatch.Groups[2].Value;
                if (_objects.ContainsKey(refKey))
                {
                    var obj = _objects[refKey];
                    var numberMatch = Regex.Match(obj.Content.Trim(), @"^(-?\d+)\s*$");
                    if (numberMatch.Success && int.TryParse(numberMatch.Groups[1].Value, out var val))
                        return val;
                    var fallbackMatch = Regex.Match(obj.Content, @"(-?\d+)");
                    if (fallbackMatch.Success && int.TryParse(fallbackMatch.Groups[1].Value, out var fallbackVal))
                        return fallbackVal;
                }
            }

            var pattern = new Regex(Regex.Escape(key) + @"\s+(-?\d+)");
            var match = pattern.Match(content);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var result))
                return result;

            return -1;
        }

        /// <summary>
        /// Returns "n g" for "key n g R", or the array text with brackets for "key [ … ]", else
        /// null; callers tell them apart by a leading "[".
        /// </summary>
        private string ExtractReference(string content, string key)
        {
            var pattern = new Regex(Regex.Escape(key) + @"\s+(\d+)\s+(\d+)\s+R");
            var match = pattern.Match(content);
            if (match.Success) return match.Groups[1].Value + " " + match.Groups[2].Value;

            var arrayPattern = new Regex(Regex.Escape(key) + @"\s*(\[[^\]]*\])");
            match = arrayPattern.Match(content);
            if (match.Success) return match.Groups[1].Value;

            return null;
        }

        /// <summary>
        /// Direct literal only, with no reference lookup; -1 when absent.
        /// </summary>
        private static int ExtractIntegerLiteral(string content, string key)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(key))
            {
                return -1;
            }

            var match = Regex.Match(content, Regex.Escape(key) + @"\s+(-?\d+)");
            if (!match.Success)
            {
                return -1;
            }

            return int.TryParse(match.Groups[1].Value, out var value) ? value : -1;
        }

        /// <summary>
        /// The name right after key, letters and digits only, with its slash.
        /// </summary>
        private static string ExtractNameToken(string content, string key)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var match = Regex.Match(content, Regex.Escape(key) + @"\s*/([A-Za-z0-9]+)");
            if (!match.Success)
            {
                return null;
            }

            return "/" + match.Groups[1].Value;
        }

        /// <summary>
        /// Finds the first "/ID" in the text, expects an array, and reads its first string, hex or
        /// literal.
        /// </summary>
        private static byte[] ExtractFirstDocumentId(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            var idIndex = content.IndexOf("/ID", StringComparison.Ordinal);
            if (idIndex < 0)
            {
                return null;
            }

            idIndex += 3;
            SkipWhiteSpace(content, ref idIndex);
            if (idIndex >= content.Length || content[idIndex] != '[')
            {
                return null;
            }

            idIndex++;
            SkipWhiteSpace(content, ref idIndex);
            var firstId = ReadPdfStringBytes(content, ref idIndex);
            return firstId;
        }

        /// <summary>
        /// Reads the hex or literal string after the first occurrence of key.
        /// </summary>
        private static byte[] ExtractPdfStringBytes(string content, string key)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var keyIndex = content.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return null;
            }

            keyIndex += key.Length;
            SkipWhiteSpace(content, ref keyIndex);
            return ReadPdfStringBytes(content, ref keyIndex);
        }

        /// <summary>
        /// Reads a hex string, ignoring whitespace and padding an odd digit count with 0 (e.g.
        /// "&lt;ABC&gt;" gives AB C0), or a literal with balanced parentheses and escapes. index
        /// ends after the closing delimiter, and a "&lt;&lt;" or any other start gives null.
        /// </summary>
        private static byte[] ReadPdfStringBytes(string content, ref int index)
        {
            if (index >= content.Length)
            {
                return null;
            }

            if (content[index] == '<' && index + 1 < content.Length && content[index + 1] != '<')
            {
                index++;
                var hexBuilder = new StringBuilder();
                while (index < content.Length && content[index] != '>')
                {
                    if (!char.IsWhiteSpace(content[index]))
                    {
                        hexBuilder.Append(content[index]);
                    }

                    index++;
                }

                if (index < content.Length && content[index] == '>')
                {
                    index++;
                }

                if (hexBuilder.Length == 0)
                {
                    return Array.Empty<byte>();
                }

                if (hexBuilder.Length % 2 != 0)
                {
                    hexBuilder.Append('0');
                }

                var hexBytes = new byte[hexBuilder.Length / 2];
                for (var i = 0; i < hexBytes.Length; i++)
                {
                    hexBytes[i] = Convert.ToByte(hexBuilder.ToString(i * 2, 2), 16);
                }

                return hexBytes;
            }

            if (content[index] != '(')
            {
                return null;
            }

            index++;
            var result = new List<byte>();
            var depth = 1;
            while (index < content.Length)
            {
                var c = content[index++];
                if (c == '\\')
                {
                    if (index >= content.Length)
                    {
                        break;
                    }

                    var escaped = content[index++];
                    switch (escaped)
                    {
                        case 'n': result.Add((byte)'\n'); break;
                        case 'r': result.Add((byte)'\r'); break;
                        case 't': result.Add((byte)'\t'); break;
                        case 'b': result.Add((byte)'\b'); break;
                        case 'f': result.Add((byte)'\f'); break;
                        case '(': result.Add((byte)'('); break;
                        case ')': result.Add((byte)')'); break;
                        case '\\': result.Add((byte)'\\'); break;
                        // A backslash before a line break continues the line and adds nothing; CR
                        // LF counts as one break.
                        case '\n': break;
                        case '\r':
                            if (index < content.Length && content[index] == '\n') index++;
                            break;
                        default:
                            if (escaped >= '0' && escaped <= '7')
                            {
                                var octal = new StringBuilder();
                                octal.Append(escaped);
                                for (var i = 0; i < 2 && index < content.Length; i++)
                                {
                                    var next = content[index];
                                    if (next < '0' || next > '7') break;
                                    octal.Append(next);
                                    index++;
                                }
                                result.Add(Convert.ToByte(octal.ToString(), 8));
                            }
                            else
                            {
                                result.Add((byte)escaped);
                            }
                            break;
                    }
                    continue;
                }

                // Unescaped inner parentheses nest and are kept as bytes; only the matching close
                // ends the string.
                if (c == '(')
                {
                    depth++;
                    result.Add((byte)c);
                    continue;
                }

                if (c == ')')
                {
                    depth--;
                    if (depth == 0)
                    {
                        break;
                    }

                    result.Add((byte)c);
                    continue;
                }

                result.Add((byte)c);
            }

            return result.ToArray();
        }

        private static void SkipWhiteSpace(string content, ref int index)
        {
            while (index < content.Length && char.IsWhiteSpace(content[index]))
            {
                index++;
            }
        }

        private static string ExtractDictionaryAfterKey(string content, string key)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var keyIndex = content.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return null;
            }

            keyIndex += key.Length;
            SkipWhiteSpace(content, ref keyIndex);
            return ExtractDictionaryAt(content, keyIndex);
        }

        private static string ExtractNamedDictionary(string content, string nameToken)
        {
            if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(nameToken))
            {
                return null;
            }

            var nameIndex = content.IndexOf(nameToken, StringComparison.Ordinal);
            if (nameIndex < 0)
            {
                return null;
            }

            nameIndex += nameToken.Length;
            SkipWhiteSpace(content, ref nameIndex);
            return ExtractDictionaryAt(content, nameIndex);
        }

        /// <summary>
        /// Returns the full "&lt;&lt;…&gt;&gt;" text from index by counting nested pairs, so inner
        /// dictionaries are included; null when index is not at "&lt;&lt;" or the dictionary never
        /// closes.
        /// </summary>
        private static string ExtractDictionaryAt(string content, int index)
        {
            if (string.IsNullOrWhiteSpace(content) || index < 0 || index + 1 >= content.Length)
            {
                return null;
            }

            if (content[index] != '<' || content[index + 1] != '<')
            {
                return null;
            }

            var start = index;
            var depth = 0;
            while (index + 1 < content.Length)
            {
                if (content[index] == '<' && content[index + 1] == '<')
                {
                    depth++;
                    index += 2;
                    continue;
                }

                if (content[index] == '>' && content[index + 1] == '>')
                {
                    depth--;
                    index += 2;
                    if (depth == 0)
                    {
                        return content.Substring(start, index - start);
                    }

                    continue;
                }

                index++;
            }

            return null;
        }

        /// <summary>
        /// Every "n g R" in order, e.g. "[4 0 R 9 0 R]" gives "4 0" and "9 0".
        /// </summary>
        private List<string> ExtractReferencesFromArray(string arrayContent)
        {
            var refs = new List<string>();
            var pattern = new Regex(@"(\d+)\s+(\d+)\s+R");
            foreach (Match match in pattern.Matches(arrayContent)) refs.Add(match.Groups[1].Value + " " + match.Groups[2].Value);
            return refs;
        }

        /// <summary>
        /// Content is the text between header and endobj as ISO-8859-1 chars; RawOffset is the
        /// header's byte offset, equal to its char index under that encoding.
        /// </summary>
        private sealed class PdfObject
        {
            public int ObjectNumber { get; set; }
            public int GenerationNumber { get; set; }
            public string Content { get; set; }
            public int RawOffset { get; set; }
        }

        /// <summary>
        /// None means not encrypted, and Unsupported means encrypted but not decryptable, with
        /// Error as the reason image extraction reports. FileKey and the method names are set only
        /// when CanDecrypt.
        /// </summary>
        private sealed class PdfEncryptionInfo
        {
            public static readonly PdfEncryptionInfo None = new PdfEncryptionInfo();

            public bool IsEncrypted { get; set; }
            public bool CanDecrypt { get; set; }
            public byte[] FileKey { get; set; }
            public string StreamCryptMethod { get; set; }
            public string StringCryptMethod { get; set; }
            public string Error { get; set; }

            public static PdfEncryptionInfo Unsupported(string error)
            {
                return new PdfEncryptionInfo
                {
                    IsEncrypted = true,
                    CanDecrypt = false,
                    Error = error
                };
            }
        }

        /// <summary>
        /// Style flags derived from the font name alone.
        /// </summary>
        private sealed class FontInfo
        {
            public string BaseFontName { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsMonospace { get; set; }
        }

        /// <summary>
        /// One shown string with the font and position in effect when it was read;
        /// StartsNewParagraph and StartsNewLine steer breaks in ConvertToMarkdown.
        /// </summary>
        private sealed class TextRun
        {
            public string Text { get; set; }
            public float FontSize { get; set; }
            public bool IsBold { get; set; }
            public bool IsItalic { get; set; }
            public bool IsMonospace { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public bool StartsNewParagraph { get; set; }
            public bool StartsNewLine { get; set; }
        }

        /// <summary>
        /// ListItems and TableRows are keyed by line y, and ConvertToMarkdown matches runs to them
        /// within 3 and 5 units.
        /// </summary>
        private sealed class StructureInfo
        {
            public Dictionary<float, ListItemInfo> ListItems { get; set; } = new Dictionary<float, ListItemInfo>();
            public Dictionary<float, List<string>> TableRows { get; set; } = new Dictionary<float, List<string>>();
            public List<float> TableColumns { get; set; } = new List<float>();
        }

        /// <summary>
        /// Level sets indentation at two spaces per level above 1; IsNumbered picks "1. " over "-
        /// ".
        /// </summary>
        private sealed class ListItemInfo
        {
            public int Level { get; set; }
            public bool IsNumbered { get; set; }
            public string MarkerText { get; set; }
        }

        /// <summary>
        /// Y is the grouped line key, ColumnXs the rounded start x of each run, and Cells the
        /// trimmed texts in the same order.
        /// </summary>
        private sealed class TableRowCandidate
        {
            public float Y { get; set; }
            public List<float> ColumnXs { get; set; }
            public List<string> Cells { get; set; }
        }

        /// <summary>
        /// Text is the space-separated split, Score its total after −6 per join, and WordCount the
        /// number of pieces; a Score of int.MinValue marks an impossible segment.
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
        /// Values stay 0 when no /DecodeParms exists and become -1 for missing keys; Predictor 1 or
        /// below means no prediction, and Colors and Columns count only when above zero.
        /// </summary>
        private sealed class DecodeParameters
        {
            public int Predictor { get; set; }
            public int Colors { get; set; }
            public int Columns { get; set; }
            public int BitsPerComponent { get; set; }
        }
    }
}
