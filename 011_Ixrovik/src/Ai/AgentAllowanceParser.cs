using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Parses "target: op, op" lines into allowance definitions.
    /// </summary>
    public static class AgentAllowanceParser
    {
        private static readonly HashSet<string> ContentOperations = new(StringComparer.OrdinalIgnoreCase)
        {
            "create",
            "edit",
            "delete",
            "*"
        };

        private static readonly HashSet<string> FilesystemOperations = new(StringComparer.OrdinalIgnoreCase)
        {
            "read",
            "write",
            "execute",
            "*"
        };

        /// <summary>
        /// Accepts only create, edit, delete or "*".
        /// </summary>
        public static List<ContentAllowanceDefinition> ParseContentAllowances(string rawValue)
        {
            return ParseAllowances(rawValue, ContentOperations, (target, operationTypes, lineNumber) => new ContentAllowanceDefinition
            {
                ItemIdentifier = target,
                OperationTypes = operationTypes,
                LineNumber = lineNumber
            });
        }

        /// <summary>
        /// Accepts only read, write, execute or "*".
        /// </summary>
        public static List<FilesystemAllowanceDefinition> ParseFilesystemAllowances(string rawValue)
        {
            return ParseAllowances(rawValue, FilesystemOperations, (target, operationTypes, lineNumber) => new FilesystemAllowanceDefinition
            {
                Path = target,
                OperationTypes = operationTypes,
                LineNumber = lineNumber
            });
        }

        /// <summary>
        /// Null, empty or whitespace input yields an empty list; lines that cannot be used are
        /// skipped without error.
        /// </summary>
        private static List<T> ParseAllowances<T>(string rawValue, HashSet<string> validOperations, Func<string, List<string>, int, T> factory)
        {
            var allowances = new List<T>();
            if (string.IsNullOrWhiteSpace(rawValue))
                return allowances;

            // CRLF, CR and LF line endings are all treated alike, keeping line numbers correct.
            var lines = rawValue
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split(new[] { '\n' }, StringSplitOptions.None);

            for (var index = 0; index < lines.Length; index++)
            {
                var rawLine = lines[index];
                if (string.IsNullOrWhiteSpace(rawLine))
                    continue;

                var line = rawLine.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // The last colon splits, so the target may hold colons: "C:\logs: read, write"
                // gives target "C:\logs" and ops read, write.
                var separatorIndex = line.LastIndexOf(':');
                // A line with no colon, one at the start, or one at the end has no target or no
                // operations.
                if (separatorIndex <= 0 || separatorIndex >= line.Length - 1)
                    continue;

                var target = line.Substring(0, separatorIndex).Trim();
                var operationSegment = line.Substring(separatorIndex + 1).Trim();
                if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(operationSegment))
                    continue;

                // Commas and semicolons both separate; names are lowercased and duplicates
                // removed.
                var operationTypes = operationSegment
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim().ToLowerInvariant())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // A wildcard replaces every other listed operation.
                if (operationTypes.Contains("*"))
                {
                    operationTypes = new List<string> { "*" };
                }
                else
                {
                    // Unknown operation names are dropped without any warning.
                    operationTypes = operationTypes.Where(x => validOperations.Contains(x)).ToList();
                }

                if (!operationTypes.Any())
                    continue;

                // Line numbers are one-based across the whole raw text.
                allowances.Add(factory(target, operationTypes, index + 1));
            }

            return allowances;
        }
    }
}
