/*
 * A mutable bundle of evidence for one batch of actions, grouping the message and action records
 * defined alongside it; nothing here fills or checks it.
 */
namespace Ixrovik.Agents.Execution;

/// <summary>
/// The evidence bundle handed to the reviewer for one batch of actions.
/// </summary>
public sealed class AutoReviewEvidence
{
    public string? BatchId { get; set; }

    public long Generation { get; set; }

    public bool StartedByAnotherAgent { get; set; }

    /// <summary>
    /// Each list starts as an empty array, so a section that is never assigned reads as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<AutoReviewEvidenceMessage> HumanRequest { get; set; } =
        Array.Empty<AutoReviewEvidenceMessage>();

    public IReadOnlyList<AutoReviewEvidenceMessage> Conversation { get; set; } =
        Array.Empty<AutoReviewEvidenceMessage>();

    public IReadOnlyList<AutoReviewEvidenceAction> Actions { get; set; } =
        Array.Empty<AutoReviewEvidenceAction>();

    public IReadOnlyList<string> OmittedEvidence { get; set; } = Array.Empty<string>();
}
