/*
 * Describes a content item's workflow and workflow state, either of which may be null, and a
 * read-only list of its workflow commands for a given scope.
 */
using Ixrovik.Content;
using Ixrovik.Content.Workflows;

namespace Ixrovik.Workflows;

/// <summary>Native read catalog for editor workflow descriptors.</summary>
public interface INativeWorkflowReads
{
    WorkflowDescriptor? DescribeLoadedWorkflow(ContentItemDescriptor item);
    WorkflowStateDescriptor? DescribeLoadedState(ContentItemDescriptor item);
    IReadOnlyList<WorkflowCommandDescriptor> DescribeLoadedCommands(ContentItemDescriptor item, WorkflowCommandScope scope);
}
