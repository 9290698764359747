using System;
using System.Collections.Generic;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// The comment the conversation was started from, with its thread.
    /// </summary>
    public sealed class AgentContextCommentEntry
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Author { get; set; }
        public string FieldName { get; set; }
        public string ItemName { get; set; }
        public string SelectedText { get; set; }

        /// <summary>The replies, oldest first.</summary>
        public List<AgentContextCommentThreadEntry> Thread { get; set; }
    }
}
