/*
 * Declares three internal holders for summarising descendant items: per-group facts, a summary
 * with total, group and remainder counts, and a group-by parse result. The parse result carries
 * either a key list or an error message.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    internal sealed class DescendantGroupFacts
    {
        public string TypeKey { get; set; }
        public string? TemplateName { get; set; }
        public IReadOnlyList<string> Languages { get; set; }
        public int Version { get; set; }
        public bool HasLayout { get; set; }
    }

    internal sealed class DescendantGroupSummaryResult
    {
        public int TotalItems { get; set; }
        public int GroupCount { get; set; }
        public List<JObject> Groups { get; set; }
        public int OtherGroupCount { get; set; }
        public int OtherCount { get; set; }
    }

    internal sealed class DescendantGroupByParseResult
    {
        /// <summary>
        /// The constructor is private, so instances are created only through Success or Failure.
        /// </summary>
        private DescendantGroupByParseResult(IReadOnlyList<string>? keys, string? error)
        {
            Keys = keys;
            Error = error;
        }

        public IReadOnlyList<string>? Keys { get; }
        public string? Error { get; }

        /// <summary>
        /// Success may carry null keys with a null Error, so callers should check Error rather than
        /// Keys to tell the two outcomes apart.
        /// </summary>
        internal static DescendantGroupByParseResult Success(IReadOnlyList<string>? keys) => new(keys, null);
        internal static DescendantGroupByParseResult Failure(string error) => new(null, error);
    }
}
