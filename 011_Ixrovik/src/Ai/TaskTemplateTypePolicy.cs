/*
 * Maps a task template type onto one of two canonical spellings, ignoring case and surrounding
 * spaces; blank input becomes "Task" and anything else throws ArgumentException.
 */
using System;

namespace Ixrovik.Ai
{
    public static class TaskTemplateTypePolicy
    {
        public static string Normalize(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return "Task";

            var trimmed = rawValue.Trim();
            if (string.Equals(trimmed, "Task", StringComparison.OrdinalIgnoreCase))
                return "Task";
            if (string.Equals(trimmed, "DecisionPoint", StringComparison.OrdinalIgnoreCase))
                return "DecisionPoint";

            throw new ArgumentException($"Unsupported task template type '{rawValue}'");
        }
    }
}
