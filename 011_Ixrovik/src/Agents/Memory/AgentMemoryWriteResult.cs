namespace Ixrovik.Agents.Memory;

/// <summary>
/// The outcome of a memory write: the stored entry on success, otherwise the reason it was refused.
/// </summary>
public class AgentMemoryWriteResult
{
    public bool Success { get; private set; }

    public string Error { get; private set; }

    public AgentMemoryEntry Entry { get; private set; }

    public static AgentMemoryWriteResult Ok(AgentMemoryEntry entry)
    {
        return new AgentMemoryWriteResult { Success = true, Entry = entry };
    }

    public static AgentMemoryWriteResult Fail(string error)
    {
        return new AgentMemoryWriteResult { Success = false, Error = error };
    }
}
