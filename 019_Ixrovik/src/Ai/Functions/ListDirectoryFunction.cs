/*
 * Implements the "list-directory" agent function, which returns a shallow JSON listing of one
 * directory without reading file contents. GetParametersAsync advertises a required path and an
 * optional maxEntries. ExecuteAsync validates the arguments, normalizes the path and asks
 * IFilesystemAllowanceService for a read allowance before touching the filesystem. It then lists,
 * sorts and caps the entries and returns them as indented JSON. Problems come back through
 * ToolCallResult.Error instead of being thrown, and unexpected exceptions are also logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Ixrovik.Ai.Clients;
using Sitecore.Diagnostics;

namespace Ixrovik.Ai.Functions
{
    public class ListDirectoryFunction : BaseAgentFunction
    {
        private readonly IFilesystemAllowanceService _filesystemAllowanceService;
        /// <summary>
        /// Used when maxEntries is missing or not positive; MaxMaxEntries is the ceiling for larger
        /// requests.
        /// </summary>
        private const int DefaultMaxEntries = 200;
        private const int MaxMaxEntries = 1000;

        public ListDirectoryFunction(IFilesystemAllowanceService filesystemAllowanceService, ITraceLog traceLog)
            : base(traceLog)
        {
            _filesystemAllowanceService = filesystemAllowanceService ?? throw new ArgumentNullException(nameof(filesystemAllowanceService));
        }

        public override string FunctionName => "list-directory";
        public override string Description => "Lists files and subdirectories in a filesystem directory without reading file contents. Returns a shallow, bounded directory listing.";
        public override string DefaultFolderName => "Research";

        public override Task<GptFunctionParameters> GetParametersAsync(AgentFunctionCallContext context)
        {
            var parameters = new GptFunctionParameters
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
            };

            return Task.FromResult(parameters);
        }

        public override async Task<ToolCallResult> ExecuteAsync(string args, string callId, bool isComplete, AgentFunctionCallContext context, Operations.User user = null)
        {
            // Nothing is parsed or checked until isComplete is true; an incomplete call returns
            // null.
            if (!isComplete)
                return null;

            if (context?.Agent == null)
                return new ToolCallResult { Error = "Agent context not available." };

            try
            {
                var parsed = this.ParseFunctionArgs<Args>(args);
                if (parsed == null || string.IsNullOrWhiteSpace(parsed.Path))
                    return new ToolCallResult { Error = "Missing required parameter: path." };

                var normalizedPath = FilesystemPathHelper.NormalizePath(parsed.Path);
                if (string.IsNullOrWhiteSpace(normalizedPath))
                    return new ToolCallResult { Error = "Invalid filesystem path." };

                // The allowance is checked on the normalized path before any existence check, so a
                // denied path gets the same denial whether or not it exists.
                var hasAllowance = await _filesystemAllowanceService.HasAllowanceAsync(context.Agent, normalizedPath, "read");
                if (!hasAllowance)
                    return new ToolCallResult { Error = $"Access denied: no filesystem read allowance for '{normalizedPath}'." };

                // A file path gets its own error pointing to read-file, instead of the generic
                // not-found one.
                if (File.Exists(normalizedPath))
                    return new ToolCallResult { Error = "The provided path is a file. Use read-file instead." };

                if (!Directory.Exists(normalizedPath))
                    return new ToolCallResult { Error = "Directory not found." };

                // For example, null or 0 becomes 200, 5000 is clamped to 1000, and 50 is kept.
                var maxEntries = parsed.MaxEntries ?? DefaultMaxEntries;
                if (maxEntries <= 0)
                    maxEntries = DefaultMaxEntries;
                if (maxEntries > MaxMaxEntries)
                    maxEntries = MaxMaxEntries;

                var directoryInfo = new DirectoryInfo(normalizedPath);
                // OrderByDescending on the directory flag puts directories before files, and names
                // then sort case-insensitively. The whole listing is read into memory, so
                // TotalEntries counts every entry even when only maxEntries are returned.
                var allEntries = directoryInfo
                    .EnumerateFileSystemInfos()
                    .OrderByDescending(x => (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var selected = allEntries.Take(maxEntries).ToList();
                var entryDtos = selected.Select(ToEntryDto).ToList();

                // For example, a directory with 1500 entries and maxEntries 5000 gives maxEntries
                // 1000, entriesReturned 1000, totalEntries 1500 and truncated true. Path echoes
                // the caller's text, and NormalizedPath is the form actually listed.
                var payload = new ListDirectoryResultDto
                {
                    Path = parsed.Path,
                    NormalizedPath = normalizedPath,
                    MaxEntries = maxEntries,
                    EntriesReturned = entryDtos.Count,
                    TotalEntries = allEntries.Count,
                    Truncated = allEntries.Count > maxEntries,
                    Entries = entryDtos
                };

                return new ToolCallResult
                {
                    Json = JsonConvert.SerializeObject(payload, Formatting.Indented)
                };
            }
            catch (Exception ex)
            {
                // Covers failures such as enumeration errors: the exception is logged and its
                // message is returned to the caller.
                TraceLog.Error<ListDirectoryFunction>("Error listing filesystem directory", ex);
                return new ToolCallResult { Error = "Failed to list directory: " + ex.Message };
            }
        }

        /// <summary>
        /// SizeBytes is null for directories, and the JSON settings on DirectoryEntryDto then omit
        /// it. The entry path falls back to FullName when NormalizePath returns null.
        /// </summary>
        private static DirectoryEntryDto ToEntryDto(FileSystemInfo entry)
        {
            var isDirectory = (entry.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            var file = entry as FileInfo;
            return new DirectoryEntryDto
            {
                Name = entry.Name,
                Path = FilesystemPathHelper.NormalizePath(entry.FullName) ?? entry.FullName,
                Type = isDirectory ? "directory" : "file",
                SizeBytes = isDirectory ? null : file?.Length,
                LastModifiedUtc = entry.LastWriteTimeUtc
            };
        }

        [PreserveNames]
        public class Args
        {
            [JsonProperty("path")]
            public string Path { get; set; }

            /// <summary>
            /// Nullable so an absent value can be told apart from a given one, though absent and
            /// non-positive values both end up as the default.
            /// </summary>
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
            [JsonProperty("totalEntries")]
            public int TotalEntries { get; set; }
            [JsonProperty("truncated")]
            public bool Truncated { get; set; }
            [JsonProperty("entries")]
            public List<DirectoryEntryDto> Entries { get; set; }
        }
    }
}
