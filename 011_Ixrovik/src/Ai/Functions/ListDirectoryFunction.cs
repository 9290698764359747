/*
 * Serves the "list-directory" agent tool. It validates a path argument, checks that the calling
 * agent holds a "read" filesystem allowance for the normalized path, and returns a shallow JSON
 * listing of that directory's immediate files and subdirectories without reading any file
 * contents. ExecuteAsync runs a fixed sequence: parse, normalize, check the allowance, tell a file
 * from a directory, clamp the entry cap, enumerate, then serialize. Each failing step returns a
 * ToolCallResult carrying an Error instead of throwing. ToEntryDto turns each filesystem entry
 * into the serialized shape, and GetParametersAsync advertises the same two arguments that Args
 * binds.
 */
using Newtonsoft.Json;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions;

public class ListDirectoryFunction(
    IFilesystemAllowanceService filesystemAllowanceService,
    Ixrovik.ITraceLog traceLog)
    : BaseAgentFunction(traceLog)
{
    /// <summary>
    /// Cap used when maxEntries is omitted, zero or negative; MaxMaxEntries is the ceiling that
    /// larger requests are clamped to.
    /// </summary>
    private const int DefaultMaxEntries = 200;
    private const int MaxMaxEntries = 1000;

    [PreserveNames]
    public class Args
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("maxEntries")]
        public int? MaxEntries { get; set; }
    }

    [PreserveNames]
    public class DirectoryEntryDto
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The field is left out of the JSON entirely when null, which ToEntryDto arranges for
        /// directories.
        /// </summary>
        [JsonProperty("sizeBytes", NullValueHandling = NullValueHandling.Ignore)]
        public long? SizeBytes { get; set; }

        [JsonProperty("lastModifiedUtc")]
        public DateTime LastModifiedUtc { get; set; }
    }

    [PreserveNames]
    public class ListDirectoryResultDto
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("normalizedPath")]
        public string NormalizedPath { get; set; }

        [JsonProperty("maxEntries")]
        public int MaxEntries { get; set; }

        [JsonProperty("entriesReturned")]
        public int EntriesReturned { get; set; }

        /// <summary>
        /// Counts every entry in the directory before the cap, so a caller can compare it with
        /// entriesReturned to see how much was cut.
        /// </summary>
        [JsonProperty("totalEntries")]
        public int TotalEntries { get; set; }

        [JsonProperty("truncated")]
        public bool Truncated { get; set; }

        [JsonProperty("entries")]
        public List<DirectoryEntryDto> Entries { get; set; }
    }

    /// <summary>
    /// Null is rejected at construction so ExecuteAsync can call the service without a check.
    /// </summary>
    private readonly IFilesystemAllowanceService _filesystemAllowanceService = filesystemAllowanceService ?? throw new ArgumentNullException(nameof(filesystemAllowanceService));

    public override string FunctionName => "list-directory";
    public override string Description => "Lists files and subdirectories in a filesystem directory without reading file contents. Returns a shallow, bounded directory listing.";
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
                    description = "Required. Absolute or relative filesystem path to the directory to list."
                },
                ["maxEntries"] = new GptFunctionParameter
                {
                    type = "integer",
                    description = $"Optional. Maximum number of entries to return (default {DefaultMaxEntries}, max {MaxMaxEntries})."
                }
            },
            required = new List<string> { "path" }
        });
    }

    public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Ixrovik.Operations.User user = null)
    {
        // Returns null while the arguments are still streaming in; only the complete call is
        // executed.
        if (!isComplete)
            return null;

        // The allowance check below is keyed on context.Agent, so nothing proceeds without it.
        if (context?.Agent == null)
        {
            return new ToolCallResult
            {
                Error = "Agent context not available."
            };
        }

        try
        {
            var parsed = this.ParseFunctionArgs<Args>(args);
            if (parsed == null || string.IsNullOrWhiteSpace(parsed.Path))
            {
                return new ToolCallResult
                {
                    Error = "Missing required parameter: path."
                };
            }

            // The allowance check and every filesystem call use this normalized form; the raw
            // argument is only echoed back as Path in the result.
            var normalizedPath = FilesystemPathHelper.NormalizePath(parsed.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return new ToolCallResult
                {
                    Error = "Invalid filesystem path."
                };
            }

            // The allowance is checked before File.Exists and Directory.Exists, so a call without
            // read access is refused before the path is probed on disk.
            var hasAllowance = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, normalizedPath, "read");
            if (!hasAllowance)
            {
                return new ToolCallResult
                {
                    Error = $"Access denied: no filesystem read allowance for '{normalizedPath}'."
                };
            }

            // A path naming an existing file is turned away with a pointer to read-file, instead
            // of being reported as a missing directory.
            if (System.IO.File.Exists(normalizedPath))
            {
                return new ToolCallResult
                {
                    Error = "The provided path is a file. Use read-file instead."
                };
            }

            if (!System.IO.Directory.Exists(normalizedPath))
            {
                return new ToolCallResult
                {
                    Error = "Directory not found."
                };
            }

            // Clamps the requested cap into 1..1000: omitted, 0 or -3 become 200, 5000 becomes
            // 1000, and 50 stays 50.
            var maxEntries = parsed.MaxEntries.GetValueOrDefault(DefaultMaxEntries);
            if (maxEntries <= 0)
                maxEntries = DefaultMaxEntries;
            if (maxEntries > MaxMaxEntries)
                maxEntries = MaxMaxEntries;

            var directory = new System.IO.DirectoryInfo(normalizedPath);
            // The whole directory is read and sorted before the cap is applied, so TotalEntries is
            // exact and the returned slice is always the first entries in this order. Directories
            // come before files, because true sorts ahead of false under OrderByDescending. Names
            // follow, compared case-insensitively by ordinal. Only immediate children are
            // enumerated.
            var entries = directory
                .EnumerateFileSystemInfos()
                .OrderByDescending(x => (x.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var limited = entries.Take(maxEntries).Select(ToEntryDto).ToList();

            // Example: 250 entries with maxEntries 200 gives entriesReturned 200, totalEntries 250
            // and truncated true; 150 entries gives 150, 150 and false.
            var result = new ListDirectoryResultDto
            {
                Path = parsed.Path,
                NormalizedPath = normalizedPath,
                MaxEntries = maxEntries,
                EntriesReturned = limited.Count,
                TotalEntries = entries.Count,
                Truncated = entries.Count > maxEntries,
                Entries = limited
            };

            return new ToolCallResult
            {
                Json = JsonConvert.SerializeObject(result, Formatting.Indented)
            };
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, such as an IO or permission error during
            // enumeration, is logged and returned as its message instead of propagating.
            TraceLog.Error<ListDirectoryFunction>("Error listing filesystem directory", ex);
            return new ToolCallResult
            {
                Error = $"Failed to list directory: {ex.Message}"
            };
        }
    }

    private static DirectoryEntryDto ToEntryDto(System.IO.FileSystemInfo entry)
    {
        // The type comes from the Directory attribute flag, the same test the sort uses, so
        // ordering and the reported type agree.
        var isDirectory = (entry.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;
        var fileInfo = entry as System.IO.FileInfo;

        // Path falls back to the raw FullName when NormalizePath returns null. SizeBytes is filled
        // only for files and stays null, so it is omitted from the JSON, for directories.
        return new DirectoryEntryDto
        {
            Name = entry.Name,
            Path = FilesystemPathHelper.NormalizePath(entry.FullName) ?? entry.FullName,
            Type = isDirectory ? "directory" : "file",
            SizeBytes = isDirectory ? null : fileInfo?.Length,
            LastModifiedUtc = entry.LastWriteTimeUtc
        };
    }
}
