/*
 * Prepends the "[Ixrovik]" tag to log messages, never adding it twice.
 */
using System;

namespace Ixrovik
{
    public static class IxrovikLogPrefix
    {
        public const string Prefix = "[Ixrovik]";

        public static string Apply(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return Prefix;
            }

            // Leading whitespace is ignored for this check, and an already-tagged message is
            // returned unchanged, whitespace included.
            if (message.TrimStart().StartsWith(Prefix, StringComparison.Ordinal))
            {
                return message;
            }

            return Prefix + " " + message;
        }
    }
}
