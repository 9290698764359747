/*
 * Plain data carriers for switching an agent's profile: one describes a profile that can be
 * chosen, the other reports whether a switch worked, failed with an error or changed nothing,
 * along with the profiles before and after.
 */
using System;

namespace Ixrovik.Ai
{
    public class AgentProfileSwitchTarget
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsOriginal { get; set; }
    }

    public class AgentProfileSwitchResult
    {
        public bool Success { get; set; }

        public bool NoChange { get; set; }

        public string Error { get; set; }

        public Guid PreviousProfileId { get; set; }

        public string PreviousProfileName { get; set; }

        public Guid NewProfileId { get; set; }

        public string NewProfileName { get; set; }

        public bool IsOriginalProfile { get; set; }
    }
}
