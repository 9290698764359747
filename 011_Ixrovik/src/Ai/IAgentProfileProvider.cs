/*
 * Enumerates agent profiles, optionally for a given context item.
 */
using System.Collections.Generic;
using Ixrovik.Operations;

namespace Ixrovik.Ai;

public interface IAgentProfileProvider
{
    IEnumerable<AgentProfile> GetProfiles(ItemDescriptor contextItem = null);
}
