/*
 * Holds one action under review as plain strings, with the items it would touch kept as a list of
 * target records.
 */
namespace Ixrovik.Agents.Execution;

/// <summary>
/// One action under review, with its classification and targets.
/// </summary>
public sealed class AutoReviewEvidenceAction
{
    public string? ActionId { get; set; }

    public string? Fingerprint { get; set; }

    public string? Tool { get; set; }

    public string? Function { get; set; }

    public string? Arguments { get; set; }

    public string? Decision { get; set; }

    public string? Requirement { get; set; }

    public string? Category { get; set; }

    public string? Result { get; set; }

    /// <summary>
    /// Defaults to an empty array, so an action with no targets gives an empty list, not null.
    /// </summary>
    public IReadOnlyList<AutoReviewEvidenceTarget> Targets { get; set; } =
        Array.Empty<AutoReviewEvidenceTarget>();
}
