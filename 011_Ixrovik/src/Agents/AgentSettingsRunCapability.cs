using System.Collections.Generic;
using Ixrovik.Agents;

namespace Ixrovik.Agents
{
    /// <summary>
    /// The capability actions a person's self-service run may carry: reading,
    /// creating and updating skills, reading and creating profiles, and creating
    /// folders.
    /// </summary>
    public static class AgentSettingsRunCapability
    {
        /// <summary>
        /// The actions a self-service run is held to.
        /// </summary>
        public static IReadOnlyList<string> Actions { get; } = new[]
        {
            "skills:read",
            "skills:create",
            "skills:update",
            "profiles:read",
            "profiles:create",
            "folders:create",
            "skills:folders:create"
        };
    }
}
