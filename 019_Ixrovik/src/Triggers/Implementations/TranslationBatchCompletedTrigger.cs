/*
 * Agent trigger for finished translation batches. It publishes four optional filter fields,
 * decides whether an event's metadata satisfies a stored JSON filter, and turns the metadata into
 * a one-sentence prompt. MatchesFilter and BuildPrompt both read event values through
 * GetMetadataValue, which gives null for absent data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers.Implementations
{
    /// <summary>
    /// Fires when a batch translation job reaches Completed or Error.
    /// </summary>
    public class TranslationBatchCompletedTrigger : IAgentTrigger
    {
        public string TriggerName => "translation-batch-completed";

        public string Description =>
            "Fires when a batch translation job finishes, either successfully or with errors.";

        public TriggerFilterSchema GetFilterSchema()
        {
            return new TriggerFilterSchema
            {
                TriggerName = TriggerName,
                Fields = new List<TriggerFilterField>
                {
                    new TriggerFilterField
                    {
                        Name = "batchId",
                        Type = "string",
                        Description = "Optional batch ID filter. Exact match."
                    },
                    new TriggerFilterField
                    {
                        Name = "provider",
                        Type = "string",
                        Description = "Optional translation provider filter (for example OpenAI)."
                    },
                    new TriggerFilterField
                    {
                        Name = "status",
                        Type = "string",
                        Description = "Optional final batch status filter (Completed or Error)."
                    },
                    new TriggerFilterField
                    {
                        Name = "initiatedByUser",
                        Type = "string",
                        Description = "Optional initiating user filter."
                    }
                }
            };
        }

        /// <summary>
        /// A blank filter matches every event. Otherwise each of the four fields is checked only
        /// when present and non-blank, by case-insensitive whole-string comparison, and every
        /// checked field must agree. For example, {"status":"error"} accepts an event whose status
        /// is Error and rejects one whose status is Completed.
        /// </summary>
        public bool MatchesFilter(string filterJson, TriggerEventData eventData)
        {
            if (string.IsNullOrWhiteSpace(filterJson))
                return true;

            try
            {
                var filter = JObject.Parse(filterJson);
                var expectedBatchId = filter["batchId"]?.ToString();
                var expectedProvider = filter["provider"]?.ToString();
                var expectedStatus = filter["status"]?.ToString();
                var expectedUser = filter["initiatedByUser"]?.ToString();

                var actualBatchId = GetMetadataValue(eventData, "batchId");
                var actualProvider = GetMetadataValue(eventData, "provider");
                var actualStatus = GetMetadataValue(eventData, "status");
                // When the metadata has no initiatedByUser entry, the event's UserId is compared
                // instead.
                var actualUser = GetMetadataValue(eventData, "initiatedByUser") ?? eventData.UserId;

                if (!string.IsNullOrWhiteSpace(expectedBatchId) &&
                    !string.Equals(expectedBatchId, actualBatchId, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.IsNullOrWhiteSpace(expectedProvider) &&
                    !string.Equals(expectedProvider, actualProvider, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.IsNullOrWhiteSpace(expectedStatus) &&
                    !string.Equals(expectedStatus, actualStatus, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!string.IsNullOrWhiteSpace(expectedUser) &&
                    !string.Equals(expectedUser, actualUser, StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                // Filter text that is not a JSON object makes JObject.Parse throw, and that counts
                // as no match rather than an error.
                return false;
            }
        }

        /// <summary>
        /// Missing values get placeholders: (unknown) for batch and provider, Completed for status
        /// and 0 for each count. Counts are inserted as the strings given, so totalJobs 10,
        /// completedJobs 8 and errorJobs 2 produce "8/10 translations succeeded and 2 failed."
        /// </summary>
        public string BuildPrompt(TriggerEventData eventData)
        {
            var batchId = GetMetadataValue(eventData, "batchId") ?? "(unknown)";
            var provider = GetMetadataValue(eventData, "provider") ?? "(unknown)";
            var status = GetMetadataValue(eventData, "status") ?? "Completed";
            var totalJobs = GetMetadataValue(eventData, "totalJobs") ?? "0";
            var completedJobs = GetMetadataValue(eventData, "completedJobs") ?? "0";
            var errorJobs = GetMetadataValue(eventData, "errorJobs") ?? "0";

            return $"Translation batch {batchId} finished with status '{status}' using provider '{provider}'. {completedJobs}/{totalJobs} translations succeeded and {errorJobs} failed.";
        }

        private static string GetMetadataValue(TriggerEventData eventData, string key)
        {
            // Null event data, null metadata, a blank key and an absent key all return null,
            // letting callers supply their own defaults with ??.
            if (eventData?.Metadata == null || string.IsNullOrWhiteSpace(key))
                return null;

            return eventData.Metadata.TryGetValue(key, out var value) ? value : null;
        }
    }
}
