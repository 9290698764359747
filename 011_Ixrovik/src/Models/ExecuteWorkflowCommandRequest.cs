#nullable disable
using Ixrovik.Operations;

namespace Ixrovik.Models;

/// <summary>Request body for executing a workflow command (e.g. submit / approve).</summary>
[PreserveNames]
public class ExecuteWorkflowCommandRequest
{
    /// <summary>
    /// CommandId is a string, and Comment may be null when none is given.
    /// </summary>
    public ItemDescriptor Item { get; set; }
    public string CommandId { get; set; }
    public string Comment { get; set; }
}
