/*
 * Repairs truncated JSON text. It first removes a comma placed directly before a closing brace or
 * bracket, then closes an unterminated string, then appends any missing closers. isComplete turns
 * false when a string or a bracket had to be closed.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Utils
{
    public static class JsonCleaner
    {
        public static string CleanupJson(string json, out bool isComplete)
        {
            // These are plain text replacements, so only a comma directly before the closer is
            // removed; ", }" is left unchanged.
            json = json.Replace(",}", "}");
            json = json.Replace(",]", "]");

            json = CorrectUnendedStrings(json, out isComplete);

            var isInsideString = false;
            var isEscaping = false;
            var stack = new Stack<char>();

            // Tracks quotes and backslash escapes so brackets inside strings are ignored; any
            // closer pops the latest opener whatever its kind.
            foreach (var t in json)
            {
                if (t == '"' && !isEscaping)
                    isInsideString = !isInsideString;

                if (!isInsideString)
                    switch (t)
                    {
                        case '{':
                            stack.Push(t);
                            break;
                        case '}':
                            if (stack.Count > 0)
                                stack.Pop();
                            break;
                        case '[':
                            stack.Push(t);
                            break;
                        case ']':
                            if (stack.Count > 0)
                                stack.Pop();
                            break;
                    }

                isEscaping = isInsideString && t == '\\' && !isEscaping;
            }

            // Openers left on the stack are closed innermost first. Example: {"a":[1 becomes
            // {"a":[1]}.
            while (stack.Count > 0)
            {
                var b = stack.Pop();
                if (b == '{')
                    json += "}";
                else if (b == '[')
                    json += "]";
                isComplete = false;
            }

            return json;
        }

        private static string CorrectUnendedStrings(string json, out bool isComplete)
        {
            isComplete = true;
            var isInsideString = false;
            var isEscaping = false;

            for (var i = 0; i < json.Length; i++)
            {
                if (json[i] == '"' && !isEscaping)
                    isInsideString = !isInsideString;

                isEscaping = isInsideString && json[i] == '\\' && !isEscaping;
            }

            if (isInsideString)
            {
                // Appends a "[...]" marker inside the string and then the closing quote.
                json += "[...]\"";
                isComplete = false;
            }

            return json;
        }

        public static string RemoveMarkdownCodeBlock(string json)
        {
            if (json.TrimStart().StartsWith("```"))
            {
                // Drops the whole fence line, including any language tag, and everything from the
                // last fence onward.
                var firstNewline = json.IndexOf('\n');
                if (firstNewline > 0)
                    json = json.Substring(firstNewline + 1);

                var lastBacktick = json.LastIndexOf("```");
                if (lastBacktick > 0)
                    json = json.Substring(0, lastBacktick);
            }

            return json;
        }
    }
}
