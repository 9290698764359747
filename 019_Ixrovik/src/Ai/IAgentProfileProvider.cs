/*
 * Declares listing agent profiles, optionally narrowed by a context item; when no item is passed,
 * the argument is null.
 */
using System.Collections.Generic;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Ixrovik.Mcp;
using Newtonsoft.Json;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Caching;
using Sitecore.Data.Fields;
using Sitecore;
using Sitecore.Data.Managers;
using Ixrovik.Tools;

namespace Ixrovik.Ai;

public interface IAgentProfileProvider
{
    IEnumerable<AgentProfile> GetProfiles(Ixrovik.Operations.ItemDescriptor? contextItem = null);
}
