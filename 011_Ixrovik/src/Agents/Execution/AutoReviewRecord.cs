/*
 * Holds one stored automatic-review verdict on a single tool call as a plain record of settable
 * properties, with no behavior of its own.
 */
namespace Ixrovik.Agents.Execution;

/// <summary>
/// One stored verdict of the automatic reviewer on one tool call of a batch: a row of
/// Ixrovik.Agents.AutoReviews.
/// </summary>
public sealed class AutoReviewRecord
{
    public Guid ReviewId { get; set; }
    public Guid AgentId { get; set; }
    /// <summary>
    /// Nullable, so a verdict can be stored without naming a message.
    /// </summary>
    public Guid? MessageId { get; set; }
    public string ToolCallId { get; set; }
    public string BatchId { get; set; }
    /// <summary>
    /// Nullable like MessageId, so a verdict need not name a run.
    /// </summary>
    public Guid? RunId { get; set; }
    public string Fingerprint { get; set; }
    public long Generation { get; set; }
    public string State { get; set; }
    public string Decision { get; set; }
    public string RecommendedOutcome { get; set; }
    public string RiskLevel { get; set; }
    public string UserAuthorization { get; set; }
    public string ReasonCode { get; set; }
    public string Rationale { get; set; }
    public string Failure { get; set; }
    public string PromptVersion { get; set; }
    public string PolicyVersion { get; set; }
    public Guid? ModelItemId { get; set; }
    public string ModelName { get; set; }
    /// <summary>
    /// The token counts, cost and duration are all nullable, so any of them may be left unset on a
    /// stored verdict.
    /// </summary>
    public int? BatchInputTokens { get; set; }
    public int? BatchOutputTokens { get; set; }
    public decimal? BatchCost { get; set; }
    public int? DurationMs { get; set; }
}
