using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Decides which workflow command a supplied argument names (WP-9): a GUID names the command ahead of any name, a display
    /// name matches by case-insensitive ordinal comparison, exactly one match resolves, several matches are ambiguity (not a
    /// silent first-match pick), none is not-found.
    /// </summary>
    public static class WorkflowCommandResolver
    {
        /// <summary>The outcome of resolving a supplied command identity against a populated command list.</summary>
        public enum ResolutionStatus
        {
            /// <summary>Exactly one command matched; <c>Match</c> is set.</summary>
            Found,
            /// <summary>No command matched; nothing was run.</summary>
            NotFound,
            /// <summary>More than one command's display name matched; nothing was run and <c>Candidates</c> lists the alternatives.</summary>
            Ambiguous
        }

        /// <summary>The projection of a command the decision reads, so the decision is testable without a content item.</summary>
        public sealed class CommandOption
        {
            /// <summary>
            /// Name can be null; matching compares it with an ordinal equality that simply never
            /// matches a null name.
            /// </summary>
            public CommandOption(Guid id, string name)
            {
                Id = id;
                Name = name;
            }

            public Guid Id { get; }

            public string Name { get; }
        }

        /// <summary>The resolution outcome: the single match, or nothing matched, or several matched.</summary>
        public struct Resolution
        {
            public ResolutionStatus Status;
            public CommandOption Match;
            public IReadOnlyList<CommandOption> Candidates;
        }

        /// <summary>
        /// Decides which command <paramref name="commandIdOrName"/> names: a GUID (with or without the surrounding braces) names a
        /// command by identity ahead of any name match, and a display name matches by case-insensitive ordinal string equality.
        /// </summary>
        public static Resolution Resolve(IReadOnlyList<CommandOption> commands, string commandIdOrName)
        {
            // A null or empty list, or a blank argument, is reported as not-found, never as an
            // error.
            if (commands == null || commands.Count == 0 || string.IsNullOrWhiteSpace(commandIdOrName))
            {
                return new Resolution { Status = ResolutionStatus.NotFound };
            }

            string input = commandIdOrName.Trim();

            // A GUID names the command by identity ahead of any name match (F-3).
            Guid commandId;
            // The braces are removed before parsing only when both are present and something lies
            // between them, so "{}" is parsed as it stands and fails.
            if (Guid.TryParse(input.StartsWith("{") && input.EndsWith("}") && input.Length > 2
                ? input.Substring(1, input.Length - 2) : input, out commandId))
            {
                CommandOption byId = commands.FirstOrDefault(c => c.Id == commandId);
                // Once the input parses as a GUID, an ID that is not in the list is reported as
                // not-found. It never falls back to matching a display name, even if some
                // command's name is that GUID text.
                return byId == null ? new Resolution { Status = ResolutionStatus.NotFound } : new Resolution { Status = ResolutionStatus.Found, Match = byId };
            }

            // The display name is compared with case-insensitive ordinal string equality.
            List<CommandOption> matches = commands.Where(c => string.Equals(c.Name, input, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
            {
                return new Resolution { Status = ResolutionStatus.Found, Match = matches[0] };
            }

            // Two commands sharing a display name, differing only in case, make the name
            // ambiguous; the caller must then supply the GUID.
            if (matches.Count > 1)
            {
                return new Resolution { Status = ResolutionStatus.Ambiguous, Candidates = matches };
            }

            return new Resolution { Status = ResolutionStatus.NotFound };
        }

        /// <summary>
        /// The offered commands rendered for the tool manifest and its failures, each as its display name and its GUID, comma-separated;
        /// "(none)" when there are none.
        /// </summary>
        public static string DescribeAvailable(IEnumerable<CommandOption> commands)
        {
            // The triple braces print the ID inside literal braces, for example "Approve ({…})", a
            // form that Resolve accepts back.
            List<string> described = commands?.Select(c => $"{c.Name} ({{{c.Id}}})").ToList();
            return described is { Count: > 0 } ? string.Join(", ", described) : "(none)";
        }
    }
}
