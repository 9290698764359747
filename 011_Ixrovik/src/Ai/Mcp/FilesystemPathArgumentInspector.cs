/*
 * Finds filesystem paths in a tool call's argument tree and classifies the call as execute, write
 * or read. CollectPaths walks the arguments recursively through CollectValue, which keeps a string
 * only when its key is path-like and FilesystemPathHelper accepts the text. InferOperationType
 * works separately, matching keyword lists against the call's names and description.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Mcp
{
    internal static class FilesystemPathArgumentInspector
    {
        /// <summary>
        /// These are matched as case-insensitive substrings of the key, so "outputFilePath",
        /// "ROOT_DIR" and "targetFolder" all count.
        /// </summary>
        private static readonly string[] PathLikeKeyTokens =
        {
            "path",
            "file",
            "directory",
            "folder",
            "cwd",
            "workspace",
            "root",
            "location"
        };

        /// <summary>
        /// These are checked before WriteTokens, so a name holding tokens from both lists is
        /// classed as execute.
        /// </summary>
        private static readonly string[] ExecuteTokens =
        {
            "exec",
            "execute",
            "run",
            "shell",
            "command",
            "bash",
            "powershell",
            "terminal",
            "script"
        };

        private static readonly string[] WriteTokens =
        {
            "write",
            "edit",
            "update",
            "delete",
            "remove",
            "move",
            "copy",
            "rename",
            "create",
            "save"
        };

        public static List<string> CollectPaths(IReadOnlyDictionary<string, object> arguments)
        {
            var results = new List<string>();
            if (arguments == null)
                return results;

            foreach (var pair in arguments)
            {
                CollectValue(pair.Key, pair.Value, results);
            }

            // Paths that differ only in letter case, such as "C:\Temp" and "c:\temp", collapse to
            // one entry.
            return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string InferOperationType(string? functionName, string? itemName, string? description, IReadOnlyDictionary<string, object> arguments)
        {
            // Blank parts are dropped, and the text is lowercased to match the lowercase tokens. A
            // "command" argument adds that word, which alone makes the call execute.
            var combined = string.Join(" ", new[]
            {
                functionName,
                itemName,
                description,
                arguments != null && arguments.ContainsKey("command") ? "command" : null
            }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();

            if (ExecuteTokens.Any(token => combined.Contains(token)))
                return "execute";

            if (WriteTokens.Any(token => combined.Contains(token)))
                return "write";

            return "read";
        }

        private static void CollectValue(string? key, object? value, List<string> results)
        {
            if (value == null)
                return;

            // Strings are handled first so they are never walked as character sequences. Numbers,
            // booleans and other scalars match no branch and are ignored.
            if (value is string text)
            {
                if (IsPathLikeKey(key) && FilesystemPathHelper.LooksLikeFilesystemPath(text))
                    results.Add(text);
                return;
            }

            // Nested dictionaries restart the key test with their own keys: in {"options":
            // {"targetPath": "/tmp/a"}} the inner key "targetPath" decides.
            if (value is IReadOnlyDictionary<string, object> readOnlyDictionary)
            {
                foreach (var pair in readOnlyDictionary)
                {
                    CollectValue(pair.Key, pair.Value, results);
                }

                return;
            }

            if (value is IDictionary<string, object> dictionary)
            {
                foreach (var pair in dictionary)
                {
                    CollectValue(pair.Key, pair.Value, results);
                }

                return;
            }

            if (value is System.Collections.IEnumerable enumerable && value is not string)
            {
                foreach (var item in enumerable)
                {
                    // List items inherit the enclosing key, so each string in {"files": ["a.txt",
                    // "b.txt"]} is tested as if it were stored under "files".
                    CollectValue(key, item, results);
                }
            }
        }

        private static bool IsPathLikeKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            return PathLikeKeyTokens.Any(token => key.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
