/*
 * Serves an agent tool call that returns a numbered window of lines from a text file as indented
 * JSON. ExecuteAsync parses the arguments, normalizes the path, checks a read allowance for the
 * agent, rejects directories, missing files and files that look binary, then clamps limit and
 * offset. A positive offset goes to ReadFromStart and a negative one to ReadFromEnd. Both stream
 * the whole file to count lines and characters, and pass each line in the window to TryAppendLine,
 * which enforces per-line and total output caps. The result is then stamped with the given and
 * normalized path and the file size before serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Reads a section of a text file, supporting both positive offsets (from the start)
    /// and negative offsets (from the end, similar to tail -n).
    /// </summary>
    public class ReadFileFunction : BaseAgentFunction
    {
        /// <summary>
        /// Decides per agent and path whether the read operation is permitted; it is consulted
        /// before the file system is touched.
        /// </summary>
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;

        /// <summary>
        /// Used when limit is missing, zero or negative.
        /// </summary>
        private const int DefaultLimitLines = 500;
        /// <summary>
        /// Upper clamp for limit, so a request for 5000 lines returns at most 2000.
        /// </summary>
        private const int MaxLimitLines = 2_000;
        /// <summary>
        /// Cap on the rendered content length, counting line-number prefixes and newlines; reaching
        /// it stops output and sets truncated.
        /// </summary>
        private const int MaxCharsReturned = 100_000;
        /// <summary>
        /// Longer lines are cut to this many characters and end with an ellipsis, so one line
        /// contributes at most 4001 characters of text.
        /// </summary>
        private const int MaxCharsPerLine = 4_000;
        /// <summary>
        /// Number of leading bytes examined by IsLikelyBinaryFile when the extension alone does not
        /// decide.
        /// </summary>
        private const int BinarySampleBytes = 8_192;

        public ReadFileFunction(IFilesystemAllowanceService filesystemAllowanceService, Ixrovik.ITraceLog traceLog)
            : base(traceLog)
        {
            _filesystemAllowanceService = filesystemAllowanceService ?? throw new ArgumentNullException(nameof(filesystemAllowanceService));
        }

        public override string FunctionName => "read-file";

        public override string Description => "Reads a section of a text file from the filesystem. Supports positive offsets from the start and negative offsets from the end.";

        public override string DefaultFolderName => "Research";

        /// <summary>
        /// Describes the tool's JSON arguments; only path is required, and the limit description
        /// embeds the current default and maximum.
        /// </summary>
        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["path"] = new()
                    {
                        type = "string",
                        description = "Required. Absolute or relative filesystem path to the file to read."
                    },
                    ["offset"] = new()
                    {
                        type = "integer",
                        description = "Optional. Positive values are 1-indexed from the start of the file. Negative values count backwards from the end. Default 1."
                    },
                    ["limit"] = new()
                    {
                        type = "integer",
                        description = $"Optional. Maximum number of lines to return (default {DefaultLimitLines}, max {MaxLimitLines})."
                    }
                },
                required = new List<string> { "path" }
            });
        }

        /// <summary>
        /// Returns null while isComplete is false, and otherwise always returns a ToolCallResult
        /// carrying either an Error message or the serialized ReadFileResultDto.
        /// </summary>
        public override async Task<ToolCallResult?> ExecuteAsync(string args, string? callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User? user = null)
        {
            if (!isComplete)
            {
                return null;
            }

            // The agent is needed for the allowance lookup, so without it nothing is read.
            if (context?.Agent == null)
            {
                return new ToolCallResult { Error = "Agent context not available." };
            }

            try
            {
                var parsed = ParseFunctionArgs<Args>(args);
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.Path))
                {
                    return new ToolCallResult { Error = "Missing required parameter: path." };
                }

                // The allowance check and all file access use the normalized path, while the raw
                // argument is only echoed back in the result.
                var normalizedPath = FilesystemPathHelper.NormalizePath(parsed.Path);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    return new ToolCallResult { Error = "Invalid filesystem path." };
                }

                // Checked before Directory.Exists and File.Exists, so a path without a read
                // allowance gets the access-denied error whatever exists there.
                var hasAllowance = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, normalizedPath, "read");
                if (!hasAllowance)
                {
                    return new ToolCallResult { Error = $"Access denied: no filesystem read allowance for '{normalizedPath}'." };
                }

                if (Directory.Exists(normalizedPath))
                {
                    return new ToolCallResult { Error = "The provided path is a directory. Use list-directory instead." };
                }

                if (!File.Exists(normalizedPath))
                {
                    return new ToolCallResult { Error = "File not found." };
                }

                // Empty files pass this check and are reported as empty by the readers rather than
                // rejected.
                if (IsLikelyBinaryFile(normalizedPath))
                {
                    return new ToolCallResult { Error = "The file appears to be binary or unsupported for text reading." };
                }

                // Example: a limit that is null, 0 or -3 becomes 500; 2500 becomes 2000; 40 stays
                // 40.
                var limit = parsed.Limit ?? DefaultLimitLines;
                if (limit <= 0)
                {
                    limit = DefaultLimitLines;
                }

                if (limit > MaxLimitLines)
                {
                    limit = MaxLimitLines;
                }

                // Offset 0 is treated like the default 1, so zero never reaches ReadFromEnd; any
                // negative value does.
                var offset = parsed.Offset ?? 1;
                if (offset == 0)
                {
                    offset = 1;
                }

                var result = offset > 0
                    ? ReadFromStart(normalizedPath, offset, limit)
                    : ReadFromEnd(normalizedPath, offset, limit);

                // Set after reading; FileSizeBytes comes from a fresh FileInfo call rather than
                // from the reader.
                result.Path = parsed.Path;
                result.NormalizedPath = normalizedPath;
                result.FileSizeBytes = new FileInfo(normalizedPath).Length;

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                // Any exception from the allowance service, the file checks or the reading ends up
                // here, and its message is returned as the error text.
                TraceLog.Error<ReadFileFunction>("Error reading file from filesystem", ex);
                return new ToolCallResult { Error = "Failed to read file: " + ex.Message };
            }
        }

        private ReadFileResultDto ReadFromStart(string normalizedPath, int offset, int limit)
        {
            var requestedOffset = offset < 1 ? 1 : offset;
            var requestedEnd = requestedOffset + limit - 1;

            var totalLines = 0;
            var totalCharacters = 0;
            var linesReturned = 0;
            var truncatedByOutput = false;
            var sb = new StringBuilder();

            using (var reader = CreateReader(normalizedPath))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    totalLines++;
                    totalCharacters += line.Length;

                    var inWindow = totalLines >= requestedOffset && totalLines <= requestedEnd;
                    // After the first line that does not fit, later window lines are skipped so
                    // the output stays contiguous, but counting continues.
                    if (!inWindow || truncatedByOutput)
                    {
                        continue;
                    }

                    if (!TryAppendLine(sb, totalLines, line, ref linesReturned))
                    {
                        truncatedByOutput = true;
                    }
                }
            }

            // An offset past the last line of a non-empty file yields empty content with isEmpty
            // false; hasMore is then true because requestedOffset is above 1.
            var isEmpty = totalLines == 0;
            // hasMore is true when any line lies before or after the window, or when output was
            // cut short.
            return new ReadFileResultDto
            {
                Offset = offset,
                Limit = limit,
                TotalLines = totalLines,
                TotalCharacters = totalCharacters,
                LinesReturned = linesReturned,
                HasMore = truncatedByOutput || requestedOffset > 1 || requestedEnd < totalLines,
                Truncated = truncatedByOutput,
                IsEmpty = isEmpty,
                Content = isEmpty ? "File is empty." : sb.ToString()
            };
        }

        private ReadFileResultDto ReadFromEnd(string normalizedPath, int offset, int limit)
        {
            var requestedLines = Math.Abs(offset);
            var buffer = new Queue<CapturedLine>(Math.Max(requestedLines, 1));

            var totalLines = 0;
            var totalCharacters = 0;

            using (var reader = CreateReader(normalizedPath))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    totalLines++;
                    totalCharacters += line.Length;
                    buffer.Enqueue(new CapturedLine
                    {
                        LineNumber = totalLines,
                        Content = line
                    });

                    // Trimming after each enqueue keeps the queue at most requestedLines long and
                    // in ascending line order.
                    while (buffer.Count > requestedLines)
                    {
                        buffer.Dequeue();
                    }
                }
            }

            if (totalLines == 0)
            {
                return new ReadFileResultDto
                {
                    Offset = offset,
                    Limit = limit,
                    TotalLines = 0,
                    TotalCharacters = 0,
                    LinesReturned = 0,
                    HasMore = false,
                    Truncated = false,
                    IsEmpty = true,
                    Content = "File is empty."
                };
            }

            // If the offset reaches beyond the start, for example -200 on 100 lines, startLine
            // clamps to 1 and the queue already holds every line.
            var startLine = totalLines + offset + 1;
            if (startLine < 1)
            {
                startLine = 1;
            }

            var endLine = startLine + limit - 1;

            var sb = new StringBuilder();
            var linesReturned = 0;
            var truncatedByOutput = false;

            // The queue holds exactly lines startLine through totalLines, so the window check only
            // trims its tail down to limit lines.
            foreach (var capturedLine in buffer)
            {
                var inWindow = capturedLine.LineNumber >= startLine && capturedLine.LineNumber <= endLine;
                if (!inWindow || truncatedByOutput)
                {
                    continue;
                }

                if (!TryAppendLine(sb, capturedLine.LineNumber, capturedLine.Content, ref linesReturned))
                {
                    truncatedByOutput = true;
                }
            }

            return new ReadFileResultDto
            {
                Offset = offset,
                Limit = limit,
                TotalLines = totalLines,
                TotalCharacters = totalCharacters,
                LinesReturned = linesReturned,
                HasMore = truncatedByOutput || startLine > 1 || endLine < totalLines,
                Truncated = truncatedByOutput,
                IsEmpty = false,
                Content = sb.ToString()
            };
        }

        /// <summary>
        /// Decodes as UTF-8 unless a byte order mark names another encoding, since BOM detection is
        /// enabled.
        /// </summary>
        private static StreamReader CreateReader(string normalizedPath)
        {
            return new StreamReader(normalizedPath, Encoding.UTF8, true);
        }

        private static bool TryAppendLine(StringBuilder builder, int lineNumber, string? line, ref int linesReturned)
        {
            var text = line ?? string.Empty;

            if (text.Length > MaxCharsPerLine)
            {
                text = text.Substring(0, MaxCharsPerLine) + "…";
            }

            var rendered = $"{lineNumber}|{text}";

            if (builder.Length + rendered.Length + Environment.NewLine.Length > MaxCharsReturned)
            {
                return false;
            }

            builder.AppendLine(rendered);
            linesReturned++;
            return true;
        }

        /// <summary>
        /// Decides by extension first, then by sampling up to 8192 leading bytes. Any zero byte
        /// means binary; otherwise bytes below 0x09 or in 0x0E to 0x1F count as suspicious, while
        /// tab, line feed, vertical tab, form feed and carriage return do not.
        /// </summary>
        private static bool IsLikelyBinaryFile(string normalizedPath)
        {
            var extension = Path.GetExtension(normalizedPath);
            if (!string.IsNullOrWhiteSpace(extension) && BinaryExtensions.Contains(extension))
            {
                return true;
            }

            using var stream = File.OpenRead(normalizedPath);
            // A zero-length file is treated as text so the readers can report it as empty.
            if (stream.Length == 0)
            {
                return false;
            }

            var sampleSize = (int)Math.Min(BinarySampleBytes, stream.Length);
            var sample = new byte[sampleSize];
            // Read may return fewer bytes than requested, so the loop uses bytesRead rather than
            // sampleSize.
            var bytesRead = stream.Read(sample, 0, sampleSize);

            var suspicious = 0;
            for (var i = 0; i < bytesRead; i++)
            {
                var b = sample[i];
                // Text stored as UTF-16 has zero bytes for ASCII characters, so such files stop
                // here.
                if (b == 0)
                {
                    return true;
                }

                if ((b < 0x09 || (b > 0x0D && b < 0x20)))
                {
                    suspicious++;
                }
            }

            // Integer division sets the threshold: with 8192 bytes read the file is binary at 820
            // or more suspicious bytes, and with 9 bytes read a single one suffices.
            return bytesRead > 0 && suspicious > bytesRead / 10;
        }

        /// <summary>
        /// Well-known binary formats. If the detected extension is one of these, we
        /// reject the file without sampling its bytes.
        /// </summary>
        private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".7z", ".avi", ".bmp", ".class", ".dll", ".doc", ".docx", ".eot", ".exe", ".gif",
            ".gz", ".ico", ".jar", ".jpeg", ".jpg", ".mov", ".mp3", ".mp4", ".otf", ".pdf",
            ".png", ".ppt", ".pptx", ".so", ".tar", ".tif", ".tiff", ".ttf", ".wav", ".webm",
            ".webp", ".woff", ".woff2", ".xls", ".xlsx", ".zip"
        };

        /// <summary>
        /// Deserialized from the tool-call arguments; absent fields stay null and are defaulted in
        /// ExecuteAsync.
        /// </summary>
        [PreserveNames]
        public class Args
        {
            [JsonProperty("path")]
            public string? Path { get; set; }

            [JsonProperty("offset")]
            public int? Offset { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        /// <summary>
        /// Serialized as the tool result; offset and limit hold the values after defaulting and
        /// clamping, and path holds the argument as given.
        /// </summary>
        [PreserveNames]
        public class ReadFileResultDto
        {
            [JsonProperty("path")]
            public string? Path { get; set; }

            [JsonProperty("normalizedPath")]
            public string? NormalizedPath { get; set; }

            [JsonProperty("fileSizeBytes")]
            public long FileSizeBytes { get; set; }

            [JsonProperty("offset")]
            public int Offset { get; set; }

            [JsonProperty("limit")]
            public int Limit { get; set; }

            [JsonProperty("totalLines")]
            public int TotalLines { get; set; }

            [JsonProperty("totalCharacters")]
            public int TotalCharacters { get; set; }

            [JsonProperty("linesReturned")]
            public int LinesReturned { get; set; }

            [JsonProperty("hasMore")]
            public bool HasMore { get; set; }

            [JsonProperty("truncated")]
            public bool Truncated { get; set; }

            [JsonProperty("isEmpty")]
            public bool IsEmpty { get; set; }

            [JsonProperty("content")]
            public string? Content { get; set; }
        }

        /// <summary>
        /// Pairs each queued line with its original line number, since dequeuing earlier lines
        /// leaves the queue position meaningless.
        /// </summary>
        private sealed class CapturedLine
        {
            public int LineNumber { get; set; }
            public string? Content { get; set; }
        }
    }
}
