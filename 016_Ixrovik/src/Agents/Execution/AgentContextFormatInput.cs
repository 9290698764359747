using System;
using System.Collections.Generic;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The facts the assistant's context block is built from; every member is optional and a section is written only when its member carries data.
    /// </summary>
    public sealed class AgentContextFormatInput
    {
        public DateTimeOffset? CurrentDate { get; set; }
        public string UserName { get; set; }

        /// <summary>Most recent first; only the first five are written.</summary>
        public List<AgentContextBrowseHistoryEntry> BrowseHistory { get; set; }
        public List<AgentContextFavoriteEntry> Favorites { get; set; }
        public string ActiveWorkspace { get; set; }
        public bool? HasPageLoaded { get; set; }

        /// <summary>Editor snapshot the conversation started from, written as compact JSON.</summary>
        public object StartedFrom { get; set; }

        /// <summary>Editor snapshot of what the user is looking at now, written as compact JSON.</summary>
        public object CurrentlyViewing { get; set; }
        public AgentContextItemEntry CurrentItem { get; set; }
        public List<AgentContextItemEntry> OtherItems { get; set; }
        public string SelectedText { get; set; }
        public AgentContextFieldEntry Field { get; set; }
        public AgentContextCommentEntry Comment { get; set; }
        public List<AgentContextComponentEntry> Components { get; set; }
        public List<AgentContextChildAgentEntry> ChildAgents { get; set; }

        /// <summary>Extra values in the order given; strings and value types are written as text, anything else as compact JSON.</summary>
        public List<KeyValuePair<string, object>> AdditionalData { get; set; }
    }
}
