using Ixrovik.Ai.Tools;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Static shortcuts over AgentProfile loading.
    /// </summary>
    public static class AiHelper
    {
        /// <summary>
        /// Get an AI Agent Profile by its profile item id
        /// </summary>
        /// <param name="agentProfileId"></param>
        /// <returns></returns>
        public static AgentProfile GetAgentProfile(Guid agentProfileId)
        {
            return AgentProfile.Load(agentProfileId, null);
        }


        /// <summary>
        /// Get the default Agent Profile
        /// </summary>
        /// <returns></returns>
        public static AgentProfile GetDefaultAgentProfile()
        {
            return AgentProfile.GetDefaultProfile(null);
        }

        /// <summary>
        /// Get all configured Agent Profiles
        /// </summary>
        /// <returns></returns>
        public static IList<AgentProfile> GetAgentProfiles(Sitecore.Data.Database database = null)
        {
            // A null database is passed through unchanged. The result is copied into a list.
            return AgentProfile.GetAllProfiles(database).ToList();
        }
    }
}
