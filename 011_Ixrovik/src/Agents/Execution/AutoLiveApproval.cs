namespace Ixrovik.Agents.Execution;

/// <summary>
/// Identifies one approved live call: its call, fingerprint, message and batch,
/// and the targets frozen for that batch.
/// </summary>
public sealed class AutoLiveApproval
{
    /// <summary>
    /// Every field is optional; nothing here checks that the values agree with one another.
    /// </summary>
    public string? CallId { get; set; }

    public string? Fingerprint { get; set; }

    public string? MessageId { get; set; }

    public string? BatchId { get; set; }

    public IReadOnlyList<string>? FrozenTargetIds { get; set; }
}
