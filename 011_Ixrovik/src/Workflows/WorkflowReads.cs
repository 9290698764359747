using Ixrovik.Content;
using Ixrovik.Content.Workflows;

namespace Ixrovik.Workflows;

/// <summary>
/// The workflow an item was loaded with, read through the native workflow catalog the host
/// installs; each read yields null when no workflow or state applies.
/// </summary>
public static class WorkflowReads
{
    public static WorkflowDescriptor? DescribeLoadedWorkflow(ContentItemDescriptor item) => Reads().DescribeLoadedWorkflow(item);

    public static WorkflowStateDescriptor? DescribeLoadedState(ContentItemDescriptor item) => Reads().DescribeLoadedState(item);

    /// <summary>
    /// scope narrows which commands are returned.
    /// </summary>
    public static IReadOnlyList<WorkflowCommandDescriptor> DescribeLoadedCommands(ContentItemDescriptor item, WorkflowCommandScope scope)
        => Reads().DescribeLoadedCommands(item, scope);

    /// <summary>
    /// Resolved again on every call rather than cached.
    /// </summary>
    private static INativeWorkflowReads Reads() => NativeAdapterAccess.Resolve<INativeWorkflowReads>(null, "Native workflow reads");
}
