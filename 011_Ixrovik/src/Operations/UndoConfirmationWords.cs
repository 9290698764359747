/*
 * Builds the sentence shown when undo or redo would discard someone else's changes. Question puts
 * three parts together: who made the changes (the named people, or "Someone else"), one clause for
 * each distinct change kind, and which of the reader's own actions those changes came after. It
 * then asks whether to undo or redo anyway, and AcceptLabel gives the matching button text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The undo/redo confirmation question in plain, conversational words
    /// (docs/content-run-protocol.md, Request-Time Content State): what the
    /// change is, whose work it would discard, and which action the two
    /// buttons really take - never which fence the replay uses.
    /// </summary>
    public static class UndoConfirmationWords
    {
        public static string Question(
            IReadOnlyList<Ixrovik.Content.DiscardedChange> changes, string noun, bool undo,
            IReadOnlyList<string> people)
        {
            var names = (people ?? System.Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Ids are compared without braces and case, so "{ABC}" and "abc" count as one
            // component; more than one distinct id makes every clause plural.
            var many = changes.Select(change => change.ComponentId.Trim(new[] { '{', '}' }).ToLowerInvariant())
                .Distinct().Count() > 1;
            string who = names.Count == 0 ? "Someone else" : Join(names);
            // Each distinct kind adds one clause joined by "and", e.g. content plus settings on
            // one component gives "changed this component's content and changed this component's
            // settings".
            string what = string.Join(" and ", changes.Select(change => change.Kind).Distinct()
                .Select(kind => What(kind, many)));
            // The possessive uses a name only when there is exactly one person; with none or
            // several it falls back to "their".
            string whose = names.Count == 1 ? names[0] + "'s" : "their";

            // Example: no people, one component, ContentChanged, noun "move", undo true gives
            // "Someone else changed this component's content since you moved it. Undo anyway and
            // discard their changes?"
            return who + " " + what + " " + Since(noun, undo, many) + ". "
                + (undo ? "Undo" : "Redo") + " anyway and discard " + whose + " changes?";
        }

        /// <summary>The accept button's words: undo asks "Undo anyway", redo "Redo anyway".</summary>
        public static string AcceptLabel(bool undo)
        {
            return undo ? "Undo anyway" : "Redo anyway";
        }

        private static string What(DiscardedChangeKind kind, bool plural)
        {
            string thisOut = plural ? "these components" : "this component";
            switch (kind)
            {
                case DiscardedChangeKind.ContentChanged:
                    return "changed " + (plural ? "these components'" : "this component's") + " content";
                case DiscardedChangeKind.SettingsChanged:
                    return "changed " + (plural ? "these components'" : "this component's") + " settings";
                case DiscardedChangeKind.Reordered:
                    return "moved " + thisOut + " within its place";
                // Any kind not listed above reads as a plain move.
                default:
                    return "moved " + thisOut;
            }
        }

        private static string Since(string noun, bool undo, bool plural)
        {
            string pronoun = plural ? "them" : "it";
            switch (noun)
            {
                case "move":
                    return undo ? "since you moved " + pronoun : "since your move of " + pronoun + " was undone";
                case "removal":
                    return undo ? "since you removed " + pronoun : "since your removal of " + pronoun + " was undone";
                // Any noun other than "move" or "removal" is worded as an add.
                default:
                    return undo ? "since you added " + pronoun : "since your add of " + pronoun + " was undone";
            }
        }

        private static string Join(IReadOnlyList<string> names)
        {
            // Three names give "A, B and C" and two give "A and B"; Question calls this only when
            // at least one name remains.
            return names.Count == 1
                ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }
    }
}
