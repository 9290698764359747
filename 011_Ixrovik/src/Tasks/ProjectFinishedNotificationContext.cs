using Newtonsoft.Json;

namespace Ixrovik.Tasks
{
    /// <summary>
    /// Notification payload for a project that has finished.
    /// </summary>
    public class ProjectFinishedNotificationContext
    {
        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("projectTitle")]
        public string ProjectTitle { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }
}
