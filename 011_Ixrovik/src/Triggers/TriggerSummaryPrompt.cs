using System;
using System.Globalization;
using System.Text;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// What a trigger prompt limit keeps of each change it holds back, and the one digest prompt a
    /// closed window sends in place of the prompts it held back.
    /// </summary>
    public static class TriggerSummaryPrompt
    {
        /// <summary>The longest line kept for a change; the column holds 1000 characters.</summary>
        private const int MaxLineLength = 1000;

        /// <summary>
        /// The changed item's type, as the event's metadata names it, or null when it names none.
        /// </summary>
        public static Guid? TypeOf(TriggerEventData data)
        {
            if (data?.Metadata != null
                && data.Metadata.TryGetValue("templateId", out var value)
                && Guid.TryParse(value, out var typeId)
                && typeId != Guid.Empty)
            {
                return typeId;
            }

            return null;
        }

        /// <summary>
        /// A change as a digest lists it: the item's path, else its page's path, else the prompt
        /// the change would have sent, cut to the column's length.
        /// </summary>
        public static string LineOf(TriggerEventData data, string prompt)
        {
            var line = !string.IsNullOrWhiteSpace(data?.ItemPath)
                ? data.ItemPath
                : TriggerPageScope.PagePathOf(data) ?? prompt;
            if (string.IsNullOrWhiteSpace(line))
            {
                return data?.ItemId?.ToString("D");
            }

            line = line.Trim();
            return line.Length > MaxLineLength ? line.Substring(0, MaxLineLength) : line;
        }

        /// <summary>
        /// The digest prompt for a closed window: how many changes it held back, and the ones it
        /// listed.
        /// </summary>
        public static string Build(TriggerWindowSummary window)
        {
            var prompt = new StringBuilder();
            var listed = window.Listed ?? new System.Collections.Generic.List<TriggerCoalescedChange>();
            prompt.Append(string.Format(
                CultureInfo.InvariantCulture,
                "Trigger '{0}' matched {1} more change(s) between {2:u} and {3:u} than its limit of {4} prompt(s) allows; they were held back and are summarised here.",
                window.Key?.TriggerName,
                window.CoalescedCount,
                window.Key?.WindowStartUtc,
                window.WindowEndUtc,
                window.Limit));

            if (listed.Count > 0)
            {
                prompt.AppendLine();
                prompt.Append(listed.Count < window.CoalescedCount
                    ? $"{listed.Count} of them:"
                    : "The changes:");
                foreach (var change in listed)
                {
                    prompt.AppendLine();
                    prompt.Append("- ");
                    prompt.Append(string.IsNullOrWhiteSpace(change.Line) ? change.ItemId?.ToString("D") ?? "(unknown)" : change.Line);
                    if (change.ItemId.HasValue)
                    {
                        prompt.Append($" (id {change.ItemId:D}, store '{change.Store ?? "(unknown)"}')");
                    }
                }
            }

            return prompt.ToString();
        }
    }
}
