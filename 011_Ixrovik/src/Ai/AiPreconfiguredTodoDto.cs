namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AiPreconfiguredTodoDto
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Instructions { get; set; }

        /// <summary>
        /// A null AgentProfileId means the task is tied to no profile.
        /// </summary>
        public System.Guid? AgentProfileId { get; set; }
    }
}
