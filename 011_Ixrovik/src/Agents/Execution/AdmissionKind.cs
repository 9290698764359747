namespace Ixrovik.Agents.Execution;

/// <summary>The kind of start an admission request asks for.</summary>
public enum AdmissionKind
{
    /// <summary>
    /// The kind lets admission apply different rules to a fresh run, a resume, a restart and a
    /// queued trigger start.
    /// </summary>
    Fresh,
    Resume,
    Restart,
    QueuedTrigger,

    /// <summary>A start the system makes by itself, such as delivering a recovered message.</summary>
    Automatic,

    /// <summary>A start that delivers prompts queued while the agent was busy.</summary>
    QueuedPrompt
}
