namespace Ixrovik.Agents.Execution;

/// <summary>
/// One message handed to the reviewer as evidence.
/// </summary>
public sealed class AutoReviewEvidenceMessage
{
    public string? Id { get; set; }

    /// <summary>
    /// Origin tells who produced the message, kept apart from its text.
    /// </summary>
    public string? Origin { get; set; }

    public string? Text { get; set; }
}
