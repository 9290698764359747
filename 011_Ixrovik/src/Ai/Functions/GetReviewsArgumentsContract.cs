/*
 * Validates the JSON argument object of the get-reviews tool into a page store, page id, language
 * and version, returning false with a message that explains the first problem found.
 */
using System;

namespace Ixrovik.Ai.Functions
{
    public static class GetReviewsArgumentsContract
    {
        public const string ToolName = "get-reviews";

        /// <summary>
        /// Only these keys are accepted; any other key is reported as an error before any value is
        /// checked.
        /// </summary>
        private static readonly string[] Allowed =
        {
            "pageStore", "pageId", "pageLanguage", "pageVersion"
        };

        public sealed class Arguments
        {
            public string PageStore { get; set; }
            public Guid PageId { get; set; }
            public string PageLanguage { get; set; }
            public int PageVersion { get; set; }
        }

        public static bool TryParse(string json, out Arguments parsed, out string error)
        {
            parsed = null;
            var obj = AgentToolArguments.ParseObject(json);
            if (obj == null) { error = $"{ToolName} takes one argument object with pageStore, pageId, pageLanguage and pageVersion"; return false; }
            error = AgentToolArguments.UnknownArgument(obj, Allowed);
            if (error != null) return false;
            var store = AgentToolArguments.ExactStoreOf(obj, "pageStore");
            if (store == null) { error = "'pageStore' is required: the exact content store id of the page, as the page's rows name it under 'store'"; return false; }
            // The id is trimmed before parsing, and an all-zero GUID is rejected.
            if (!Guid.TryParse((PageMutationArgumentsContract.ExactString(obj, "pageId") ?? string.Empty).Trim(), out var pageId) || pageId == Guid.Empty)
            {
                error = "pageId must be the page's GUID"; return false;
            }
            var language = PageMutationArgumentsContract.ExactString(obj, "pageLanguage");
            // The language is rejected if it is blank, is the wildcard "*", or has leading or
            // trailing spaces.
            if (string.IsNullOrWhiteSpace(language) || language == "*" || language != language.Trim())
            {
                error = "pageLanguage is required: the page's exact locale"; return false;
            }
            var versionToken = obj["pageVersion"];
            // The value must be a JSON integer token, so "3" or 3.5 fails. It is parsed as a long,
            // so 3000000000 is rejected by the range check instead of overflowing.
            if (versionToken == null || versionToken.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(versionToken.ToString(), out var pageVersion) || pageVersion < 0 || pageVersion > int.MaxValue)
            {
                error = "pageVersion is required: a nonnegative integer (0 for the latest)"; return false;
            }
            // The cast to int is safe because the range check above has already passed.
            parsed = new Arguments { PageStore = store, PageId = pageId, PageLanguage = language, PageVersion = (int)pageVersion };
            return true;
        }
    }
}
