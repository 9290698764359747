/*
 * Resolves the Google Custom Search API key and engine id, preferring GoogleSearchSettings values
 * and falling back to host settings looked up by name. IsConfigured is true only when both
 * resolved values are non-blank.
 */
using System;
using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    public sealed class GoogleSearchCredentials
    {
        public const string ApiKeySettingName = "Ixrovik.GoogleCustomSearch.ApiKey";
        public const string EngineIdSettingName = "Ixrovik.GoogleCustomSearch.EngineId";

        private GoogleSearchCredentials(string apiKey, string searchEngineId)
        {
            ApiKey = apiKey;
            SearchEngineId = searchEngineId;
        }

        public string ApiKey { get; }
        public string SearchEngineId { get; }
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(SearchEngineId);

        public static GoogleSearchCredentials Resolve(GoogleSearchSettings settings, Func<string, string> hostSetting)
        {
            if (hostSetting == null) throw new ArgumentNullException(nameof(hostSetting));
            return new GoogleSearchCredentials(
                FirstNonEmpty(settings?.ApiKey, hostSetting(ApiKeySettingName)),
                FirstNonEmpty(settings?.SearchEngineId, hostSetting(EngineIdSettingName)));
        }

        /// <summary>
        /// A blank value counts as missing, and the chosen value is trimmed: a blank preferred
        /// value with fallback " k1 " gives "k1", and both blank gives null. hostSetting is called
        /// for both names even when settings supply the values.
        /// </summary>
        private static string FirstNonEmpty(string preferred, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(preferred)) return preferred.Trim();
            if (!string.IsNullOrWhiteSpace(fallback)) return fallback.Trim();
            return null;
        }
    }
}
