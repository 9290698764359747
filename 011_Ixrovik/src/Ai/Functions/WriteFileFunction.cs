/*
 * Agent tool that writes text or decoded base64 bytes to a path on the server filesystem.
 * ExecuteAsync runs its checks in a fixed order before any disk write: complete arguments, an
 * agent, a path, normalization, confinement, a write allowance, not a directory, exactly one
 * content source, the size cap, the mode, and an existing parent directory. A missing parent is
 * created only when asked for and after a second allowance check on the parent itself.
 * GetApprovalInfo reuses the same parsing, normalization and content helpers to describe the write
 * without touching disk. Known failures become error results, and only unexpected exceptions are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Writes a UTF-8 text file or binary file to the server filesystem after validating the agent
/// has a matching filesystem write allowance for the target path.
/// </summary>
public class WriteFileFunction : BaseAgentFunction
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. The cap is checked against the decoded bytes, so base64
    /// text may be about a third longer than this.
    /// </summary>
    private const int MaxFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Consulted for the target file and, when directories are created, again for the parent
    /// directory.
    /// </summary>
    private readonly IFilesystemAllowanceService _filesystemAllowanceService;

    public WriteFileFunction(IFilesystemAllowanceService filesystemAllowanceService, ITraceLog traceLog)
        : base(traceLog)
    {
        _filesystemAllowanceService = filesystemAllowanceService ?? throw new ArgumentNullException(nameof(filesystemAllowanceService));
    }

    public override string FunctionName => "write-file";

    public override string Description =>
        "Writes UTF-8 text or base64-encoded bytes to a filesystem file. Requires a filesystem write allowance for the target path.";

    public override string DefaultFolderName => "Research";

    public override bool RequiresApprovalInAutonomousMode => true;

    [PreserveNames]
    public class Args
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("contentBase64")]
        public string ContentBase64 { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("createDirectories")]
        public bool? CreateDirectories { get; set; }
    }

    [PreserveNames]
    public class WriteFileResultDto
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("normalizedPath")]
        public string NormalizedPath { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("bytesWritten")]
        public int BytesWritten { get; set; }

        [JsonProperty("fileSizeBytes")]
        public long FileSizeBytes { get; set; }

        [JsonProperty("createdDirectories")]
        public bool CreatedDirectories { get; set; }
    }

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
                    description = "Required. Absolute or relative filesystem path to the file to write."
                },
                ["content"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional UTF-8 text content to write. Provide either content or contentBase64."
                },
                ["contentBase64"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional base64-encoded binary content to write. Provide either content or contentBase64."
                },
                ["mode"] = new GptFunctionParameter
                {
                    type = "string",
                    description = "Optional write mode. Defaults to overwrite.",
                    Enum = new System.Collections.Generic.List<string> { "overwrite", "append", "createNew" }
                },
                ["createDirectories"] = new GptFunctionParameter
                {
                    type = "boolean",
                    description = "Optional. Create missing parent directories before writing. Defaults to false."
                }
            },
            required = new System.Collections.Generic.List<string> { "path" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(
        string args,
        string callId,
        bool isComplete,
        AgentFunctionCallContext context,
        User user = null)
    {
        // Streaming calls with partial arguments do nothing until the arguments are complete.
        if (!isComplete)
        {
            return null;
        }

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

            // Every later step uses this normalized string: the confinement check, the allowance
            // check, the directory tests, the write and the reported path. The raw input is only
            // echoed back in the result.
            var normalizedPath = FilesystemPathHelper.NormalizePath(parsed.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return new ToolCallResult { Error = "Invalid filesystem path." };
            }

            // Returns an error message, or null when the path passes.
            var confinement = FilesystemPathHelper.GetConfinementError(normalizedPath, "write");
            if (confinement != null)
            {
                return new ToolCallResult { Error = confinement };
            }

            var allowed = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, normalizedPath, "write");
            if (!allowed)
            {
                return new ToolCallResult { Error = $"Access denied: no filesystem write allowance for '{normalizedPath}'." };
            }

            // An existing directory at the target path is rejected here with its own message
            // instead of reaching FileStream.
            if (Directory.Exists(normalizedPath))
            {
                return new ToolCallResult { Error = "The provided path is a directory." };
            }

            // Null means both sources or neither were given. Invalid base64 throws FormatException
            // instead, and the catch below maps it.
            var contentBytes = GetContentBytes(parsed);
            if (contentBytes == null)
            {
                return new ToolCallResult { Error = "Provide exactly one of content or contentBase64." };
            }

            // Checked after decoding or encoding, so it limits the bytes actually written.
            if (contentBytes.Length > MaxFileBytes)
            {
                return new ToolCallResult { Error = $"File content exceeds the {MaxFileBytes} byte limit." };
            }

            // A blank mode has already become "overwrite", so null here means an unrecognized
            // value.
            var mode = NormalizeMode(parsed.Mode);
            if (mode == null)
            {
                return new ToolCallResult { Error = "Unsupported mode. Use overwrite, append, or createNew." };
            }

            // GetDirectoryName yields null or empty for a root path, and such a path is rejected
            // here.
            var directory = Path.GetDirectoryName(normalizedPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return new ToolCallResult { Error = "Invalid target directory." };
            }

            var createdDirectories = false;
            // Only the immediate parent is checked against the allowance.
            // Directory.CreateDirectory then creates every missing level above it as well.
            if (!Directory.Exists(directory))
            {
                if (parsed.CreateDirectories == true)
                {
                    var parentAllowed = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, directory, "write");
                    if (!parentAllowed)
                    {
                        return new ToolCallResult { Error = $"Access denied: no filesystem write allowance for parent directory '{directory}'." };
                    }
                    Directory.CreateDirectory(directory);
                    createdDirectories = true;
                }
                else
                {
                    return new ToolCallResult { Error = $"Parent directory does not exist: {directory}" };
                }
            }

            // FileShare.Read lets others read while the write is in progress. With createNew, an
            // existing file makes FileStream throw an IOException, which the handler below
            // reports.
            var fileMode = ToFileMode(mode);
            using (var stream = new FileStream(normalizedPath, fileMode, FileAccess.Write, FileShare.Read))
            {
                // The using block closes the stream before FileInfo reads the length, so the size
                // reflects this write.
                await stream.WriteAsync(contentBytes, 0, contentBytes.Length);
            }

            // FileSizeBytes is the size on disk after the write, so with append it differs from
            // BytesWritten. Appending 10 bytes to a 90-byte file reports BytesWritten 10 and
            // FileSizeBytes 100.
            var dto = new WriteFileResultDto
            {
                Path = parsed.Path,
                NormalizedPath = normalizedPath,
                Mode = mode,
                BytesWritten = contentBytes.Length,
                FileSizeBytes = new FileInfo(normalizedPath).Length,
                CreatedDirectories = createdDirectories
            };

            return new ToolCallResult
            {
                Message = $"Wrote {contentBytes.Length} bytes to '{normalizedPath}'.",
                Json = JsonConvert.SerializeObject(dto, Formatting.Indented)
            };
        }
        catch (FormatException)
        {
            return new ToolCallResult { Error = "contentBase64 is not valid base64." };
        }
        catch (IOException ex)
        {
            return new ToolCallResult { Error = $"Failed to write file: {ex.Message}" };
        }
        catch (Exception ex)
        {
            TraceLog.Error<WriteFileFunction>("Error writing file to filesystem", ex);
            return new ToolCallResult { Error = $"Failed to write file: {ex.Message}" };
        }
    }

    /// <summary>
    /// Incomplete arguments give Pending. Otherwise approval is always Required: append is rated
    /// medium risk, and every other mode high. If building the summary throws, for example on
    /// invalid base64 during the size estimate, the catch falls back to a generic high-risk
    /// summary.
    /// </summary>
    public override ApprovalInfo GetApprovalInfo(string args, AgentFunctionCallContext context, bool isComplete)
    {
        if (!isComplete)
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Pending,
                Summary = "Awaiting complete arguments to evaluate the file write."
            };
        }

        try
        {
            var parsed = ParseFunctionArgs<Args>(args);
            var normalizedPath = FilesystemPathHelper.NormalizePath(parsed?.Path);
            // An unrecognized mode is described as overwrite here, even though ExecuteAsync would
            // reject it.
            var mode = NormalizeMode(parsed?.Mode) ?? "overwrite";
            var bytes = EstimateContentBytes(parsed);

            // Example: mode append, a path of /data/log.txt and text "hello" give "This will
            // append '/data/log.txt' with 5 bytes.".
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = $"This will {mode} '{normalizedPath ?? parsed?.Path ?? "(missing path)"}'{(bytes.HasValue ? $" with {bytes.Value} bytes" : "")}.",
                RiskLevel = mode == "append" ? "medium" : "high"
            };
        }
        catch
        {
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                Summary = "This will write a file on the server filesystem.",
                RiskLevel = "high"
            };
        }
    }

    /// <summary>
    /// Content counts as present even when it is empty, so "" writes zero bytes. Base64 that is
    /// blank or whitespace counts as absent. Giving both sources, or neither, returns null.
    /// </summary>
    private static byte[] GetContentBytes(Args parsed)
    {
        var hasText = parsed?.Content != null;
        var hasBase64 = !string.IsNullOrWhiteSpace(parsed?.ContentBase64);
        if (hasText == hasBase64)
        {
            return null;
        }

        if (hasBase64)
        {
            return Convert.FromBase64String(parsed.ContentBase64.Trim());
        }

        // The text is encoded as UTF-8 with no preamble bytes.
        return new UTF8Encoding(false).GetBytes(parsed.Content);
    }

    /// <summary>
    /// Null when the sources are ambiguous. This decodes the content fully, so malformed base64
    /// throws here.
    /// </summary>
    private static int? EstimateContentBytes(Args parsed)
    {
        var bytes = GetContentBytes(parsed);
        return bytes?.Length;
    }

    /// <summary>
    /// Trims the value and compares it case-insensitively, returning the canonical spelling: "
    /// APPEND " becomes "append".
    /// </summary>
    private static string NormalizeMode(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
        {
            return "overwrite";
        }

        var normalized = mode.Trim();
        if (normalized.Equals("overwrite", StringComparison.OrdinalIgnoreCase))
        {
            return "overwrite";
        }

        if (normalized.Equals("append", StringComparison.OrdinalIgnoreCase))
        {
            return "append";
        }

        if (normalized.Equals("createNew", StringComparison.OrdinalIgnoreCase))
        {
            return "createNew";
        }

        return null;
    }

    /// <summary>
    /// Overwrite, and any other value, maps to FileMode.Create, which truncates an existing file or
    /// creates a new one. Append creates the file when it is missing, and CreateNew fails when the
    /// file exists.
    /// </summary>
    private static FileMode ToFileMode(string mode)
    {
        switch (mode)
        {
            case "append":
                return FileMode.Append;
            case "createNew":
                return FileMode.CreateNew;
            default:
                return FileMode.Create;
        }
    }
}
