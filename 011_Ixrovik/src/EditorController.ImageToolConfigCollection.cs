using System;
using System.Collections.Generic;
using Ixrovik.Settings;

namespace Ixrovik;

public partial class EditorController
{
    /// <summary>
    /// The image tools collected so far, the template ids that count as image tools, and the tool
    /// ids already seen.
    /// </summary>
    private struct ImageToolConfigCollection
    {
        public HashSet<Guid> imageToolTemplateIds;
        public List<AgentToolConfig> toolConfigs;
        public HashSet<SettingsId> seen;
    }
}
