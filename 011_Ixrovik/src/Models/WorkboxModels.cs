/*
 * Shapes for listing items under a workbox. A response holds WorkboxItem rows plus a total count
 * and a truncation flag. Each row describes an item's template, publish state, path, icon and
 * name, and its workflow id, name and state. It also lists the workflow commands available for the
 * item, each with a name and id, and a per-key map of publish-target states.
 */
using Ixrovik.Operations;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class WorkboxDescendantsResponse
    {
        public List<WorkboxItem> Items { get; set; }
        /// <summary>
        /// TotalCount and IsTruncated are set independently of Items; nothing here computes them
        /// from the list.
        /// </summary>
        public int TotalCount { get; set; }
        public bool IsTruncated { get; set; }
    }

    [PreserveNames]
    public class WorkboxItem
    {
        public ItemDescriptor Item { get; set; }
        public string TemplateId { get; set; }
        public string TemplateName { get; set; }
        public bool IsPublished { get; set; }
        public bool IsPublishable { get; set; }
        public List<WorkflowCommandDto> WorkflowCommands { get; set; }
        public bool IsFinalState { get; set; }
        public string Path { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Keyed by string, with one PublishTargetState per key; the dictionary is null unless the
        /// producer sets it.
        /// </summary>
        public Dictionary<string, PublishTargetState> PublishStatus { get; set; }
        public string WorkflowId { get; set; }
        public string WorkflowName { get; set; }
        public string WorkflowState { get; set; }
    }

    [PreserveNames]
    public class WorkflowCommandDto
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
