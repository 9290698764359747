using System;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Operations;

namespace Ixrovik.Ai.Functions;

/// <summary>
/// Applies a validated <see cref="EditFieldOperation"/> to a single platform item,
/// delegating each operation to the item's own FileProvider's
/// <see cref="ITextOperationCapability"/> while preserving
/// <see cref="ItemEditStatus"/>/<see cref="ClusterFieldEdit"/> bookkeeping.
///
/// Extracted from EditField.cs (audit cluster B): the cluster-topology-aware
/// per-field status/marker bookkeeping and mark-old-at-first-save / clear-at-
/// publish branching have no provider-agnostic home otherwise, so this is a
/// full-featured collaborator rather than a thin caller.
/// </summary>
internal interface IEditFieldOperationDispatcher
{
    /// <summary>
    /// Applies one validated operation to one field through the item's own text capability while
    /// keeping edit-status and cluster bookkeeping; getMainItem resolves the main item.
    /// </summary>
    Task<ToolCallResult> ExecuteAsync(
        EditFieldOperation operation,
        Ixrovik.Content.ContentItemDescriptor item,
        Guid fieldId,
        AgentFunctionCallContext context,
        Func<ItemDescriptor> getMainItem);
}
