using System;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Lightweight profile model for skill visibility selection.
    /// </summary>
    [PreserveNames]
    public class AgentSkillProfileDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
