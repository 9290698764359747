using System.Collections.Generic;
using System.Linq;
using Ixrovik.Agents.Execution;
using Ixrovik.Markup;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// The shared refusal of a field write under an autonomous mode. The field-set forms
    /// (`Edit Record`, `Edit Item`) flag what they hold, so they refuse a field whose value
    /// holds executable content. This is the one definition those forms use.
    /// </summary>
    internal static class ExecutableContentRefusal
    {
        internal const string Reason = "executable content needs a person's approval";
        internal const string ApprovalWords = "a value that contains potentially executable code";

        /// <summary>
        /// The deterministic refusal for a field write: the write touches no field when
        /// any named field would hold executable markup and the run is autonomous.
        /// Null means "nothing refused here".
        /// </summary>
        internal static string For(
            AgentFunctionCallContext context,
            IEnumerable<KeyValuePair<string, string>> fields)
        {
            // A missing context, a non-autonomous mode or no fields all mean this gate has nothing
            // to refuse; the human path is covered by Approval instead.
            if (context == null || !AgentModes.IsAutonomous(context.Mode) || fields == null)
            {
                return null;
            }

            // Only the first executable fragment is quoted, so the message stays short even when
            // several fields are flagged.
            var offending = Named(fields, out var first);
            if (offending.Count == 0)
            {
                return null;
            }

            // The refusal is all-or-nothing: one flagged field stops the whole write, including
            // the fields that hold no executable content.
            return
                $"Not written: {EditFieldsArgumentsContract.FormatFieldList(offending)} would hold " +
                $"{first}, and {Reason}; an autonomous run has no person to approve it. " +
                "Nothing was read or written.";
        }

        /// <summary>
        /// The same gate on the human path: when a set names a field whose value holds
        /// executable content, the write carries a high-risk Approval for every caller.
        /// Null when nothing flags.
        /// </summary>
        internal static ApprovalInfo Approval(
            IEnumerable<KeyValuePair<string, string>> fields,
            string verb,
            string where = null)
        {
            if (fields == null)
            {
                return null;
            }

            var offending = Named(fields, out _);
            if (offending.Count == 0)
            {
                return null;
            }

            // The approval is always high-risk, whatever the caller's own approval rule says.
            return new ApprovalInfo
            {
                Status = ApprovalStatus.Required,
                RiskLevel = "high",
                Summary =
                    $"This will {verb} " +
                    $"{EditFieldsArgumentsContract.FormatFieldList(offending)}{where ?? string.Empty} " +
                    "to a value that contains potentially executable code."
            };
        }

        private static List<string> Named(
            IEnumerable<KeyValuePair<string, string>> fields,
            out string first)
        {
            var named = new List<string>();
            first = null;
            foreach (var pair in fields)
            {
                var executable = ExecutableMarkup.Find(pair.Value);
                if (executable == null)
                {
                    continue;
                }

                named.Add(pair.Key);
                // The first executable fragment found is the one kept; later matches never replace
                // it.
                first ??= executable;
            }

            // A key named twice is listed once, but first still comes from the earliest flagged
            // pair.
            return named.Distinct().ToList();
        }
    }
}
