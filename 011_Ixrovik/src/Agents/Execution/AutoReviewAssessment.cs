/*
 * A mutable holder for one parsed reviewer answer; nothing here validates it, so any text field
 * may be null.
 */
namespace Ixrovik.Agents.Execution;

/// <summary>
/// The parsed reviewer answer for one action.
/// </summary>
public sealed class AutoReviewAssessment
{
    public string? ActionId { get; set; }

    public string? Fingerprint { get; set; }

    public string? RiskLevel { get; set; }

    public string? UserAuthorization { get; set; }

    public string? RecommendedOutcome { get; set; }

    public string? ReasonCode { get; set; }

    public string? Rationale { get; set; }

    /// <summary>
    /// Starts as an empty array, so an unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> MissingEvidence { get; set; } = Array.Empty<string>();
}
