using Newtonsoft.Json;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Notification payload for a user mentioned in a task comment, targeted at the task.
    /// </summary>
    public class TaskCommentMentionNotificationContext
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

        [JsonProperty("commentId")]
        public string CommentId { get; set; }
    }
}
