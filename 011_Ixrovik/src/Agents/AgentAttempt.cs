/*
 * Records one provider call within a logical turn: ids tying it to a turn, a run and optionally a
 * message or items, plus provider and model details, timing and cost. RequestAccounting sums Cost
 * across attempts. It replaces an entry with the same AttemptId only when the newer one has
 * completed. It also fills MessageId when a turn's attempts are attached to a message.
 */
using Newtonsoft.Json;
using Ixrovik.Services;
using System;
using System.Diagnostics;

namespace Ixrovik.Agents;

/// <summary>One provider/model call in a logical turn.</summary>
public sealed class AgentAttempt
{
    public int SchemaVersion { get; set; } = 1;
    public Guid AttemptId { get; set; }
    public Guid LogicalTurnId { get; set; }
    public Guid RunId { get; set; }
    public Guid? MessageId { get; set; }
    public Guid? ModelItemId { get; set; }
    public Guid? ProviderItemId { get; set; }
    public string? ModelName { get; set; }
    public string? ProviderName { get; set; }
    public string? UpstreamProvider { get; set; }
    public string? ReportedModel { get; set; }
    public string? RequestedServiceTier { get; set; }
    public string? ServiceTier { get; set; }
    public string? Outcome { get; set; }
    public string? UsageProvenance { get; set; }
    public string? ProviderUsageJson { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public long DurationMs { get; set; }
    /// <summary>
    /// Newtonsoft excludes this timer from JSON, so a serialized attempt keeps its elapsed time
    /// only in DurationMs and the timestamps.
    /// </summary>
    [JsonIgnore] public Stopwatch? Clock { get; set; }
    public int? TimeToFirstChunkMs { get; set; }
    public TokenCostBreakdown? Cost { get; set; }
    public bool? CostKnown { get; set; }
}
