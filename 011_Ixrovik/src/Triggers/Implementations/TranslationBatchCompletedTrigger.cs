/*
 * Describes the "translation-batch-completed" trigger. It advertises four optional string filter
 * fields, decides whether an event's metadata satisfies a JSON filter, and formats the metadata
 * into a one-line prompt. Matching and prompt building both read values through GetMetadataValue,
 * which yields null when the event, its metadata or the key is missing.
 */
using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers.Implementations;

public class TranslationBatchCompletedTrigger : IAgentTrigger
{
    public string TriggerName => "translation-batch-completed";

    public string Description => "Fires when a batch translation job finishes, either successfully or with errors.";

    public TriggerFilterSchema GetFilterSchema()
    {
        return new TriggerFilterSchema
        {
            TriggerName = TriggerName,
            Example = "{\"provider\":\"OpenAI\",\"status\":\"Completed\"}",
            Fields = new List<TriggerFilterField>
            {
                new TriggerFilterField { Name = "batchId", Type = "string", Description = "Optional batch ID filter. Exact match." },
                new TriggerFilterField { Name = "provider", Type = "string", Description = "Optional translation provider filter (for example OpenAI)." },
                new TriggerFilterField { Name = "status", Type = "string", Description = "Optional final batch status filter (Completed or Error)." },
                new TriggerFilterField { Name = "initiatedByUser", Type = "string", Description = "Optional initiating user filter." }
            }
        };
    }

    /// <summary>
    /// A blank filter matches every event. Otherwise each field that is present and non-blank must
    /// equal the event's value ignoring case, and absent fields are ignored. For example,
    /// {"provider":"openai"} matches an event whose provider is "OpenAI", whatever its status. If
    /// the filter names a value the event lacks, the comparison is against null and fails.
    /// </summary>
    public bool MatchesFilter(string filterJson, TriggerEventData eventData)
    {
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return true;
        }

        try
        {
            // Malformed JSON, or JSON that is not an object, throws here and the catch below
            // reports no match.
            var filter = JObject.Parse(filterJson);

            var filterBatch = filter["batchId"]?.ToString();
            var filterProvider = filter["provider"]?.ToString();
            var filterStatus = filter["status"]?.ToString();
            var filterUser = filter["initiatedByUser"]?.ToString();

            var eventBatch = GetMetadataValue(eventData, "batchId");
            var eventProvider = GetMetadataValue(eventData, "provider");
            var eventStatus = GetMetadataValue(eventData, "status");
            // When metadata has no initiatedByUser, the user filter is compared against the
            // event's UserId instead.
            var eventUser = GetMetadataValue(eventData, "initiatedByUser") ?? eventData.UserId;

            if (!string.IsNullOrWhiteSpace(filterBatch) && !string.Equals(filterBatch, eventBatch, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(filterProvider) && !string.Equals(filterProvider, eventProvider, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(filterStatus) && !string.Equals(filterStatus, eventStatus, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(filterUser) && !string.Equals(filterUser, eventUser, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public string BuildPrompt(TriggerEventData eventData)
    {
        // Missing values fall back to placeholders. For example, totalJobs "10", completedJobs
        // "8", errorJobs "2" and no status give "... finished with status 'Completed' ... 8/10
        // translations succeeded and 2 failed." The counts are inserted as given, without parsing.
        var batchId = GetMetadataValue(eventData, "batchId") ?? "(unknown)";
        var provider = GetMetadataValue(eventData, "provider") ?? "(unknown)";
        var status = GetMetadataValue(eventData, "status") ?? "Completed";
        var total = GetMetadataValue(eventData, "totalJobs") ?? "0";
        var completed = GetMetadataValue(eventData, "completedJobs") ?? "0";
        var errors = GetMetadataValue(eventData, "errorJobs") ?? "0";

        return $"Translation batch {batchId} finished with status '{status}' using provider '{provider}'. {completed}/{total} translations succeeded and {errors} failed.";
    }

    private static string GetMetadataValue(TriggerEventData eventData, string key)
    {
        // A blank key is treated like a missing one, so callers never look up an empty name.
        if (eventData?.Metadata == null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return eventData.Metadata.TryGetValue(key, out var value) ? value : null;
    }
}
