/*
 * Reports whether an item has a native workflow, its state, its commands and the effect a command
 * would have, and runs a command with a comment.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Workflows;

namespace Ixrovik.Extensions.Workflow;

/// <summary>Reports one item's native workflow identity and commands.</summary>
public interface IWorkflowCommandsExtension : IContentExtension
{
    bool HasWorkflow(ContentRef item);
    WorkflowStateDescriptor StateOf(ContentRef item);
    IReadOnlyList<WorkflowCommandDescriptor> CommandsOf(ContentRef item);
    IReadOnlyList<WorkflowCommandDescriptor> OfferedCommandsOf(ContentRef item);
    WorkflowCommandEffect EffectOf(ContentRef item, Guid commandId);
    /// <summary>
    /// The comment is declared non-nullable, so callers without one pass an empty string.
    /// </summary>
    ContentWorkflowResult Execute(ContentRef item, Guid commandId, string comment);
}
