/*
 * Per-agent usage totals at a given revision: cost, descendant cost, tokens, and whether
 * historical attribution is unavailable.
 */
using System;

namespace Ixrovik.Agents;

public sealed class ConversationUsageSnapshot
{
    public Guid AgentId { get; set; }
    public long Revision { get; set; }
    public decimal TotalCost { get; set; }
    public decimal DescendantCost { get; set; }
    public int TotalTokens { get; set; }
    public bool HistoricalAttributionUnavailable { get; set; }
}
