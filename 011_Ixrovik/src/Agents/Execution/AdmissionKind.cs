namespace Ixrovik.Agents.Execution;

/// <summary>The kind of start an admission request asks for.</summary>
public enum AdmissionKind
{
    /// <summary>
    /// The kind lets admission apply different rules to a fresh run, a resume, a restart and a
    /// queued trigger start.
    /// </summary>
    Run,
    Resume,
    Restart,
    QueuedTrigger
}
