namespace Ixrovik.Agents.Execution;

/// <summary>
/// One request the automatic reviewer sent to its model, with the prompts, the answer or error and
/// its usage: a row of Ixrovik.Agents.AutoReviewRequests.
/// </summary>
public sealed class AutoReviewRequestRecord
{
    public Guid RequestId { get; set; }
    public Guid AgentId { get; set; }
    public Guid? MessageId { get; set; }
    public string BatchId { get; set; }
    public Guid? RunId { get; set; }
    public long Generation { get; set; }
    public int Attempt { get; set; }
    public string ModelName { get; set; }
    public string PromptVersion { get; set; }
    public string SystemPrompt { get; set; }
    public string UserPrompt { get; set; }
    public string Response { get; set; }
    public string Error { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public decimal? Cost { get; set; }
    public int? DurationMs { get; set; }
}
