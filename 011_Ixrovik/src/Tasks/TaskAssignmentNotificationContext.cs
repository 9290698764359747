using Newtonsoft.Json;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Notification payload for a task assigned to a user, targeted at the task's project.
    /// </summary>
    public class TaskAssignmentNotificationContext
    {
        [JsonProperty("targetType")]
        public string TargetType { get; set; }

        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }

        [JsonProperty("taskTitle")]
        public string TaskTitle { get; set; }

        [JsonProperty("assignedBy")]
        public string AssignedBy { get; set; }
    }
}
