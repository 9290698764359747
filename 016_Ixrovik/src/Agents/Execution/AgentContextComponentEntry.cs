/*
 * Plain data holder for one entry of AgentContextFormatInput.Components: a component named with
 * the page it sits on, and that page's store, language and version.
 */
using System;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// One component on a page in the assistant's context.
    /// </summary>
    public sealed class AgentContextComponentEntry
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Id { get; set; }
        public string RenderingItemId { get; set; }
        public string PageName { get; set; }
        public string PageId { get; set; }
        public string PagePath { get; set; }
        public string Store { get; set; }
        public string Language { get; set; }
        public int Version { get; set; }
        public bool CreatedByAgent { get; set; }
    }
}
