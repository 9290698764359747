/*
 * Static shortcuts over AgentProfile's loaders. GetAgentProfiles copies the profiles into a list
 * so that callers can index into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai
{
    public static class AiHelper
    {
        public static AgentProfile GetAgentProfile(Guid agentProfileId)
        {
            return AgentProfile.Load(agentProfileId);
        }

        public static AgentProfile GetDefaultAgentProfile()
        {
            return AgentProfile.GetDefaultProfile();
        }

        public static IList<AgentProfile> GetAgentProfiles()
        {
            return AgentProfile.GetAllProfiles().ToList();
        }
    }
}
