/*
 * Repairs truncated JSON text so a parser can read it. CleanupJson removes a comma placed directly
 * before a closer, closes an unterminated string, and then appends missing closers; isComplete
 * reports whether a string or bracket had to be closed. RemoveMarkdownCodeBlock separately strips
 * a surrounding ``` fence.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixrovik
{
    public static class JsonCleaner
    {
        /// <summary>
        /// json must be non-null. Missing closers are appended in reverse order of opening, so
        /// {"a":[1,2 becomes {"a":[1,2]}.
        /// </summary>
        public static string CleanupJson(string json, out bool isComplete)
        {
            // ,} to }
            json = json.Replace(",}", "}");

            // ,] to ]
            json = json.Replace(",]", "]");

            // Correct unended strings
            json = CorrectUnendedStrings(json, out isComplete);

            // Corrects unended objects
            bool isInString = false;
            // isEscaped is true only right after an unescaped backslash inside a string, so \"
            // does not toggle string state but \\" does.
            bool isEscaped = false;
            var stack = new Stack<char>();
            foreach (var c in json)
            {
                if (c == '"' && !isEscaped)
                {
                    isInString = !isInString;
                }

                if (!isInString)
                {
                    switch (c)
                    {
                        case '{':
                        case '[':
                            stack.Push(c);
                            break;
                        case '}':
                        case ']':
                            // A closer pops whatever opener is on top, without checking that the
                            // two match.
                            if (stack.Count > 0)
                                stack.Pop();
                            break;
                    }
                }

                isEscaped = isInString && c == '\\' && !isEscaped;
            }
            while (stack.Count > 0)
            {
                var last = stack.Pop();
                if (last == '{')
                    json += "}";
                else if (last == '[')
                    json += "]";

                isComplete = false;
            }

            return json;
        }

        /// <summary>
        /// Runs before the bracket scan so that scan sees balanced quotes. It also sets the initial
        /// isComplete, and the appended "[...]" marks where the text was cut.
        /// </summary>
        private static string CorrectUnendedStrings(string json, out bool isComplete)
        {
            isComplete = true;
            bool isInString = false;
            bool isEscaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                if (json[i] == '"' && !isEscaped)
                {
                    isInString = !isInString;
                }
                isEscaped = isInString && json[i] == '\\' && !isEscaped;
            }

            if (isInString)
            {
                json += "[...]\"";
                isComplete = false;
            }
            return json;
        }

        /// <summary>
        /// Input not starting with ``` is returned unchanged. Otherwise "```json\n{\"a\":1}\n```"
        /// becomes "{\"a\":1}\n"; with no closing fence, only the first line is dropped.
        /// </summary>
        public static string RemoveMarkdownCodeBlock(string json)
        {
            if (!json.TrimStart().StartsWith("```"))
            {
                return json;
            }
            // Remove first line
            int index = json.IndexOf('\n');
            if (index > 0)
            {
                json = json.Substring(index + 1);
            }
            // Remove last line
            index = json.LastIndexOf("```");
            if (index > 0)
            {
                json = json.Substring(0, index);
            }
            return json;
        }
    }
}
