/*
 * Immutable descriptors for an item's workflow, its current state and the commands it offers, with
 * WorkflowSnapshot grouping one of each. WorkflowCommandEffect derives whether running a command
 * can make content live.
 */
namespace Ixrovik.Content.Workflows;

public sealed class WorkflowDescriptor
{
    public WorkflowDescriptor(Guid id, string name)
    { Id = id; Name = name; }
    public Guid Id { get; }
    public string Name { get; }
}

public sealed class WorkflowStateDescriptor
{
    /// <summary>
    /// A null name is stored as empty, so Name is never null.
    /// </summary>
    public WorkflowStateDescriptor(Guid id, string name, bool isFinal)
    { Id = id; Name = name ?? string.Empty; IsFinal = isFinal; }
    public Guid Id { get; }
    public string Name { get; }
    public bool IsFinal { get; }
}

public sealed class WorkflowCommandDescriptor
{
    /// <summary>
    /// A null name becomes empty, so IsHidden cannot throw and is false for it.
    /// </summary>
    public WorkflowCommandDescriptor(Guid id, string name)
    { Id = id; Name = name ?? string.Empty; }
    public Guid Id { get; }
    public string Name { get; }
    /// <summary>Double-underscore command names are system commands rather than user-choosable actions.</summary>
    public bool IsHidden => Name.StartsWith("__", StringComparison.Ordinal);
}

public sealed class WorkflowCommandEffect
{
    /// <summary>
    /// GoesLive is false only when both flags are false; either flag alone makes it true.
    /// </summary>
    public WorkflowCommandEffect(bool entersFinalState, bool runsActions)
    { EntersFinalState = entersFinalState; RunsActions = runsActions; }
    public bool EntersFinalState { get; }
    public bool RunsActions { get; }

    /// <summary>A command that enters a final state or runs actions can make content live.</summary>
    public bool GoesLive => EntersFinalState || RunsActions;
}

public sealed class WorkflowSnapshot
{
    public WorkflowSnapshot(
        WorkflowDescriptor workflow, WorkflowStateDescriptor state,
        IReadOnlyList<WorkflowCommandDescriptor>? commands)
    {
        Workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        State = state ?? throw new ArgumentNullException(nameof(state));
        // Workflow and State are required; a null command list becomes an empty array, so callers
        // can enumerate Commands without a null check.
        Commands = commands ?? Array.Empty<WorkflowCommandDescriptor>();
    }
    public WorkflowDescriptor Workflow { get; }
    public WorkflowStateDescriptor State { get; }
    public IReadOnlyList<WorkflowCommandDescriptor> Commands { get; }
}
