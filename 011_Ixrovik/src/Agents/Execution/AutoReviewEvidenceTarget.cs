namespace Ixrovik.Agents.Execution;

/// <summary>
/// One item an action under review would touch.
/// </summary>
public sealed class AutoReviewEvidenceTarget
{
    public string? Store { get; set; }

    public string? Id { get; set; }

    public string? Path { get; set; }

    public string? Template { get; set; }

    /// <summary>
    /// True when the action names a target that could not be found, so the entry keeps only its
    /// identifiers.
    /// </summary>
    public bool Missing { get; set; }
}
