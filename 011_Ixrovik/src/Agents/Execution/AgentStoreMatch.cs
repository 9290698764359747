namespace Ixrovik.Agents.Execution;

/// <summary>How a store reference was matched.</summary>
public enum AgentStoreMatch
{
    /// <summary>
    /// Unknown and Ambiguous both mean no single store was resolved, so callers must not proceed as
    /// if a store were found.
    /// </summary>
    Exact,
    NativeName,
    Unknown,
    Ambiguous
}
