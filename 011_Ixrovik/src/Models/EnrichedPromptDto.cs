/*
 * Carries one prompt addressed to a target agent, with an optional source agent and its name, a
 * free-form Data string, and integer priority and status codes. It also holds a creation time plus
 * processing and scheduling times, which stay null until assigned.
 */
using System;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class EnrichedPromptDto
    {
        public Guid Id { get; set; }
        public Guid TargetAgentId { get; set; }
        public Guid? SourceAgentId { get; set; }
        public string SourceAgentName { get; set; }
        public string UserId { get; set; }
        public string Prompt { get; set; }
        public string Data { get; set; }
        public int Priority { get; set; }
        public int Status { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? ProcessedDate { get; set; }
        public DateTime? ScheduledFor { get; set; }
    }
}
