/*
 * Serves a tool call that returns a numbered window of lines from a text file on disk, as indented
 * JSON. ExecuteAsync parses the arguments, normalizes the path and checks the agent's read
 * allowance. It then rejects directories, missing files and files judged binary, clamps limit and
 * offset, and passes positive offsets to ReadFromStart and negative ones to ReadFromEnd. Both
 * readers stream the whole file once to count lines and characters. Both pass each kept line
 * through TryAppendLine, which adds the line-number prefix and applies the per-line and total
 * character caps. Path details and file size are added to the result after reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions
{
    public class ReadFileFunction : BaseAgentFunction
    {
        /// <summary>
        /// Consulted before any existence check, so a denied path gets the same error whether or
        /// not the file is there.
        /// </summary>
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;
        /// <summary>
        /// Used when limit is absent, zero or negative.
        /// </summary>
        private const int DefaultLimitLines = 500;
        /// <summary>
        /// Larger requested limits are clamped to this value rather than rejected.
        /// </summary>
        private const int MaxLimitLines = 2000;
        /// <summary>
        /// Cap on the whole Content string, newlines included; once a line would cross it, that
        /// line and all later ones are dropped and Truncated is set.
        /// </summary>
        private const int MaxCharsReturned = 100000;
        /// <summary>
        /// Longer lines are cut to this many characters and end with an ellipsis, so a rendered
        /// line is at most 4001 characters plus its number prefix.
        /// </summary>
        private const int MaxCharsPerLine = 4000;
        /// <summary>
        /// Only this many leading bytes are sniffed for binary content.
        /// </summary>
        private const int BinarySampleBytes = 8192;
        /// <summary>
        /// Matched case-insensitively, so ".PNG" also counts; a match rejects the file without
        /// reading its bytes.
        /// </summary>
        private static readonly HashSet<string> BinaryExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".7z", ".avi", ".bmp", ".class", ".dll", ".doc", ".docx", ".eot", ".exe", ".gif", ".gz",
            ".ico", ".jar", ".jpeg", ".jpg", ".mov", ".mp3", ".mp4", ".otf", ".pdf", ".png", ".ppt",
            ".pptx", ".so", ".tar", ".tif", ".tiff", ".ttf", ".wav", ".webm", ".webp", ".woff", ".woff2",
            ".xls", ".xlsx", ".zip"
        };

        public ReadFileFunction(IFilesystemAllowanceService filesystemAllowanceService, ITraceLog traceLog) : base(traceLog)
        {
            _filesystemAllowanceService = filesystemAllowanceService ?? throw new ArgumentNullException(nameof(filesystemAllowanceService));
        }

        public override string FunctionName => "read-file";

        public override string Description => "Reads a section of a text file from the filesystem. Supports positive offsets from the start and negative offsets from the end.";

        public override string DefaultFolderName => "Research";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            return Task.FromResult(new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>
                {
                    ["path"] = new GptFunctionParameter
                    {
                        type = "string",
                        description = "Required. Absolute or relative filesystem path to the file to read."
                    },
                    ["offset"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = "Optional. Positive values are 1-indexed from the start of the file. Negative values count backwards from the end. Default 1."
                    },
                    ["limit"] = new GptFunctionParameter
                    {
                        type = "integer",
                        description = $"Optional. Maximum number of lines to return (default {DefaultLimitLines}, max {MaxLimitLines})."
                    }
                },
                required = new List<string> { "path" }
            });
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, User user = null)
        {
            // Returns null while the arguments are still streaming; only a complete call is acted
            // on.
            if (!isComplete)
            {
                return null;
            }

            // The agent is needed for the allowance lookup below.
            if (context?.Agent == null)
            {
                return new ToolCallResult { Error = "Agent context not available." };
            }

            // Any exception from parsing, the allowance lookup or file IO is logged and returned
            // as an error result rather than propagated.
            try
            {
                var parsedArgs = ParseFunctionArgs<Args>(args);
                if (parsedArgs == null || string.IsNullOrWhiteSpace(parsedArgs.Path))
                {
                    return new ToolCallResult { Error = "Missing required parameter: path." };
                }

                var normalizedPath = FilesystemPathHelper.NormalizePath(parsedArgs.Path);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    return new ToolCallResult { Error = "Invalid filesystem path." };
                }

                // The allowance is checked against the normalized path rather than the raw
                // argument.
                var allowed = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, normalizedPath, "read");
                if (!allowed)
                {
                    return new ToolCallResult { Error = $"Access denied: no filesystem read allowance for '{normalizedPath}'." };
                }

                // Checked before File.Exists so a directory gets a pointer to list-directory
                // instead of "File not found."
                if (Directory.Exists(normalizedPath))
                {
                    return new ToolCallResult { Error = "The provided path is a directory. Use list-directory instead." };
                }

                if (!File.Exists(normalizedPath))
                {
                    return new ToolCallResult { Error = "File not found." };
                }

                if (IsLikelyBinaryFile(normalizedPath))
                {
                    return new ToolCallResult { Error = "The file appears to be binary or unsupported for text reading." };
                }

                // Example: absent or -3 becomes 500, and 5000 becomes 2000.
                var limit = parsedArgs.Limit ?? DefaultLimitLines;
                if (limit <= 0)
                {
                    limit = DefaultLimitLines;
                }
                if (limit > MaxLimitLines)
                {
                    limit = MaxLimitLines;
                }

                // Offset 0 is treated as 1, so zero never selects the tail path; offset -20 means
                // the last 20 lines.
                var offset = parsedArgs.Offset ?? 1;
                if (offset == 0)
                {
                    offset = 1;
                }

                // With a negative offset, limit still applies inside the tail: offset -100 with
                // limit 10 returns the first 10 of the last 100 lines.
                var result = offset > 0
                    ? ReadFromStart(normalizedPath, offset, limit)
                    : ReadFromEnd(normalizedPath, offset, limit);

                // Path echoes the caller's raw argument, while NormalizedPath shows what was
                // actually opened.
                result.Path = parsedArgs.Path;
                result.NormalizedPath = normalizedPath;
                result.FileSizeBytes = new FileInfo(normalizedPath).Length;

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(result, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                TraceLog.Error<ReadFileFunction>("Error reading file from filesystem", ex);
                return new ToolCallResult { Error = $"Failed to read file: {ex.Message}" };
            }
        }

        private ReadFileResultDto ReadFromStart(string normalizedPath, int offset, int limit)
        {
            var startLine = offset < 1 ? 1 : offset;
            var endLine = startLine + limit - 1;
            var totalLines = 0;
            var totalChars = 0;
            var linesReturned = 0;
            var truncated = false;
            var sb = new StringBuilder();

            using (var reader = CreateReader(normalizedPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Line terminators are not counted in TotalCharacters.
                    totalLines++;
                    totalChars += line.Length;

                    // Lines are still counted after truncation; they are just not appended.
                    if (totalLines < startLine || totalLines > endLine || truncated)
                    {
                        continue;
                    }

                    if (!TryAppendLine(sb, totalLines, line, ref linesReturned))
                    {
                        truncated = true;
                        // Continues rather than breaks so the line and character totals stay
                        // complete.
                        continue;
                    }
                }
            }

            var isEmpty = totalLines == 0;

            // HasMore is true when lines exist before or after the window or were dropped by the
            // character cap; a 3-line file read with offset 1 and limit 500 gives false.
            return new ReadFileResultDto
            {
                Offset = offset,
                Limit = limit,
                TotalLines = totalLines,
                TotalCharacters = totalChars,
                LinesReturned = linesReturned,
                HasMore = startLine > 1 || endLine < totalLines || truncated,
                Truncated = truncated,
                IsEmpty = isEmpty,
                Content = isEmpty ? "File is empty." : sb.ToString()
            };
        }

        /// <summary>
        /// Keeps a sliding queue of only the last |offset| lines, so memory is bounded by the tail
        /// size rather than the file size.
        /// </summary>
        private ReadFileResultDto ReadFromEnd(string normalizedPath, int offset, int limit)
        {
            var linesBackwards = Math.Abs(offset);
            var queue = new Queue<CapturedLine>(Math.Max(linesBackwards, 1));
            var totalLines = 0;
            var totalChars = 0;

            using (var reader = CreateReader(normalizedPath))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    totalLines++;
                    totalChars += line.Length;

                    queue.Enqueue(new CapturedLine
                    {
                        LineNumber = totalLines,
                        Content = line
                    });

                    // Drops the oldest entries so the queue never holds more than linesBackwards
                    // lines.
                    while (queue.Count > linesBackwards)
                    {
                        queue.Dequeue();
                    }
                }
            }

            var isEmpty = totalLines == 0;
            if (isEmpty)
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

            var startLine = totalLines + offset + 1;
            if (startLine < 1)
            {
                startLine = 1;
            }
            var endLine = startLine + limit - 1;
            var sb = new StringBuilder();
            var linesReturned = 0;
            var truncated = false;

            // The queue yields oldest first, so output stays in ascending line order.
            foreach (var line in queue)
            {
                if (line.LineNumber < startLine || line.LineNumber > endLine || truncated)
                {
                    continue;
                }

                if (!TryAppendLine(sb, line.LineNumber, line.Content, ref linesReturned))
                {
                    truncated = true;
                    continue;
                }
            }

            return new ReadFileResultDto
            {
                Offset = offset,
                Limit = limit,
                TotalLines = totalLines,
                TotalCharacters = totalChars,
                LinesReturned = linesReturned,
                HasMore = startLine > 1 || endLine < totalLines || truncated,
                Truncated = truncated,
                IsEmpty = false,
                Content = sb.ToString()
            };
        }

        /// <summary>
        /// Passing true turns on byte-order-mark detection, so a file with a UTF-16 or UTF-32 BOM
        /// is decoded as such; without a BOM, UTF-8 is used.
        /// </summary>
        private static StreamReader CreateReader(string normalizedPath)
        {
            // Use UTF8 which natively handles both UTF-8 and ASCII files efficiently.
            return new StreamReader(normalizedPath, Encoding.UTF8, true);
        }

        private static bool TryAppendLine(StringBuilder builder, int lineNumber, string line, ref int linesReturned)
        {
            var renderedLine = line ?? string.Empty;
            if (renderedLine.Length > MaxCharsPerLine)
            {
                renderedLine = renderedLine.Substring(0, MaxCharsPerLine) + "…";
            }

            var entry = $"{lineNumber}|{renderedLine}";
            // The newline is counted because AppendLine adds it.
            var nextLength = builder.Length + entry.Length + Environment.NewLine.Length;
            if (nextLength > MaxCharsReturned)
            {
                return false;
            }

            builder.AppendLine(entry);
            linesReturned++;
            return true;
        }

        /// <summary>
        /// Checks the extension list first, then sniffs the leading bytes. An empty file counts as
        /// text, and any NUL byte means binary. Otherwise the file is binary when more than a tenth
        /// of the sampled bytes are control bytes.
        /// </summary>
        private static bool IsLikelyBinaryFile(string normalizedPath)
        {
            var extension = Path.GetExtension(normalizedPath);
            if (!string.IsNullOrWhiteSpace(extension) && BinaryExtensions.Contains(extension))
            {
                return true;
            }

            using (var stream = File.OpenRead(normalizedPath))
            {
                if (stream.Length == 0)
                {
                    return false;
                }

                var sampleSize = (int)Math.Min(BinarySampleBytes, stream.Length);
                var buffer = new byte[sampleSize];
                // A single Read may return fewer bytes than requested, so the scan uses bytesRead
                // rather than sampleSize.
                var bytesRead = stream.Read(buffer, 0, sampleSize);
                var controlChars = 0;

                for (var i = 0; i < bytesRead; i++)
                {
                    var b = buffer[i];
                    if (b == 0)
                    {
                        return true;
                    }

                    // Tab, line feed, vertical tab, form feed and carriage return (0x09 to 0x0D)
                    // are not counted as control bytes.
                    if ((b < 0x09) || ((b > 0x0D) && (b < 0x20)))
                    {
                        controlChars++;
                    }
                }

                // Integer division: with 1000 bytes, 101 control bytes means binary and 100 does
                // not.
                return bytesRead > 0 && controlChars > (bytesRead / 10);
            }
        }

        /// <summary>
        /// Offset and Limit are nullable so an omitted value can be told apart from an explicit 0.
        /// </summary>
        [PreserveNames]
        public class Args
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("offset")]
            public int? Offset { get; set; }

            [JsonProperty("limit")]
            public int? Limit { get; set; }
        }

        [PreserveNames]
        public class ReadFileResultDto
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            [JsonProperty("normalizedPath")]
            public string NormalizedPath { get; set; }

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
            public string Content { get; set; }
        }

        /// <summary>
        /// Keeps each tail line's original 1-based number so ReadFromEnd output is numbered as in
        /// the file.
        /// </summary>
        private sealed class CapturedLine
        {
            public int LineNumber { get; set; }

            public string Content { get; set; }
        }
    }
}
