/*
 * Carries the project id, task id, task title and old and new status as strings, serialized by
 * Newtonsoft.Json under the camel-case names its attributes give.
 */
using Newtonsoft.Json;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Notification payload for a task whose status changed.
    /// </summary>
    public class ProjectTaskStatusNotificationContext
    {
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("taskTitle")]
        public string TaskTitle { get; set; }

        [JsonProperty("previousStatus")]
        public string PreviousStatus { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
