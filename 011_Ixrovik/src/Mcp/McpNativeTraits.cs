namespace Ixrovik.Mcp;

/// <summary>
/// Whether a tool takes the modern MCP path or the legacy surface.
/// </summary>
public enum McpEra
{
    /// <summary>
    /// Traits only record facts; the era is chosen from them elsewhere.
    /// </summary>
    Legacy,
    Modern
}

/// <summary>
/// What is known about one MCP function.
/// </summary>
public struct McpFunctionTraits
{
    /// <summary>
    /// Identifies the function this record describes; the flags below refer to it.
    /// </summary>
    public string FunctionName;

    /// <summary>True for whole-dialog commands; false for page/control-scoped functions.</summary>
    public bool IsDialog;

    /// <summary>True when the function body issues an outbound MCP call.</summary>
    public bool IsOutboundMcp;

    /// <summary>True when the traits could not be established.</summary>
    public bool IsUnresolved;

    /// <summary>True when the function is declared to keep doing work after its method returns.</summary>
    public bool DeclaresBackgroundWork;

    /// <summary>True when the function is served by the capture worker.</summary>
    public bool ServedByCaptureWorker;
}

/// <summary>
/// The classes of MCP tools in the inventory.
/// </summary>
public enum McpToolClass
{
    /// <summary>Not invokable from MCP.</summary>
    Denied,

    /// <summary>No workflow invocation, no page or item identity argument.</summary>
    Read,

    /// <summary>A workflow invocation or a page/item identity argument.</summary>
    Write,

    /// <summary>Inventory-only.</summary>
    Agents
}
