using Newtonsoft.Json.Linq;

namespace Ixrovik.Triggers.Implementations;

/// <summary>
/// Trigger for a change of a task's status; project, task and status come from the event's own task fields.
/// </summary>
public class TaskModifiedTrigger : IAgentTrigger
{
    public string TriggerName => "task-modified";

    public string Description => "Fires when the status of a task in a project changes.";

    public TriggerFilterSchema GetFilterSchema()
    {
        return new TriggerFilterSchema
        {
            TriggerName = TriggerName,
            Example = "{\"projectId\":\"00000000-0000-0000-0000-000000000000\",\"taskStatus\":\"Done\"}",
            Fields = new List<TriggerFilterField>
            {
                new TriggerFilterField { Name = "projectId", Type = "Guid", Description = "Optional project ID filter. Only tasks of this project match." },
                new TriggerFilterField { Name = "taskId", Type = "Guid", Description = "Optional task ID filter. Exact match." },
                new TriggerFilterField { Name = "taskStatus", Type = "string", Description = "Optional new task status filter (for example Done). Case-insensitive." }
            }
        };
    }

    /// <summary>
    /// An empty or whitespace filter matches every event. Each filter field that is present must
    /// equal the event value (ids as GUIDs, the status ignoring case); absent or blank fields are not checked.
    /// </summary>
    public bool MatchesFilter(string filterJson, TriggerEventData eventData)
    {
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return true;
        }

        // Malformed filter JSON makes the trigger match nothing rather than throwing.
        try
        {
            var filter = JObject.Parse(filterJson);

            if (!GuidMatches(filter["projectId"]?.ToString(), eventData?.ProjectId))
            {
                return false;
            }

            if (!GuidMatches(filter["taskId"]?.ToString(), eventData?.TaskId))
            {
                return false;
            }

            var filterStatus = filter["taskStatus"]?.ToString();
            if (!string.IsNullOrWhiteSpace(filterStatus) && !string.Equals(filterStatus, eventData?.TaskStatus, StringComparison.OrdinalIgnoreCase))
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

    /// <summary>
    /// Missing values read as "(unknown)", so a sparse event still yields a complete sentence.
    /// </summary>
    public string BuildPrompt(TriggerEventData eventData)
    {
        var taskId = eventData?.TaskId?.ToString() ?? "(unknown)";
        var projectId = eventData?.ProjectId?.ToString() ?? "(unknown)";
        var status = string.IsNullOrWhiteSpace(eventData?.TaskStatus) ? "(unknown)" : eventData.TaskStatus;

        return $"Task {taskId} in project {projectId} changed its status to '{status}'.";
    }

    /// <summary>
    /// A blank filter value matches anything; otherwise the event must carry the same GUID. A value
    /// that is not a GUID matches nothing.
    /// </summary>
    private static bool GuidMatches(string filterValue, Guid? eventValue)
    {
        if (string.IsNullOrWhiteSpace(filterValue))
        {
            return true;
        }

        return Guid.TryParse(filterValue, out var expected) && eventValue == expected;
    }
}
