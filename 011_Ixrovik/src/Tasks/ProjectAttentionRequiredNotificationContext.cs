using Newtonsoft.Json;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Notification payload for a project task that needs a person's attention, with the reason.
    /// </summary>
    public class ProjectAttentionRequiredNotificationContext
    {
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("taskTitle")]
        public string TaskTitle { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }
    }
}
