/*
 * Aggregates per-attempt costs for one request. RequestAccounting sums TokenCostBreakdown field by
 * field through reflection, keeps an attempt from being overwritten once it has completed, and
 * attaches a turn's unassigned attempts to a message. RequestUsageSnapshot recomputes its totals,
 * the still-unattached residual, completeness and provider time from Attempts on every read, so
 * these values always match the current list.
 */
using Ixrovik.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixrovik.Agents;

public static class RequestAccounting
{
    public static TokenCostBreakdown Sum(IEnumerable<AgentAttempt> attempts)
    {
        // Attempts without a Cost are skipped. With no priced attempts, every writable int and
        // decimal property of the result is set to 0, and properties of other types keep their
        // defaults.
        var parts = attempts.Where(a => a.Cost != null).Select(a => a.Cost!).ToList();
        var acc = new TokenCostBreakdown();
        foreach (var p in typeof(TokenCostBreakdown).GetProperties().Where(p => p.CanWrite))
        {
            if (p.PropertyType == typeof(int)) p.SetValue(acc, parts.Sum(c => (int)p.GetValue(c)!));
            else if (p.PropertyType == typeof(decimal)) p.SetValue(acc, parts.Sum(c => (decimal)p.GetValue(c)!));
        }
        return acc;
    }

    /// <summary>
    /// An attempt with a new id is appended. An existing entry is replaced only when the stored one
    /// is still open and the incoming one has completed. For example, stored completed plus
    /// anything incoming returns false, and stored open plus incoming open also returns false.
    /// </summary>
    public static bool Accept(List<AgentAttempt> attempts, AgentAttempt attempt)
    {
        var idx = attempts.FindIndex(a => a.AttemptId == attempt.AttemptId);
        if (idx >= 0)
        {
            if (attempts[idx].CompletedAt != null || attempt.CompletedAt == null) return false;
            attempts[idx] = attempt; return true;
        }
        attempts.Add(attempt); return true;
    }

    public static List<AgentAttempt> Attach(List<AgentAttempt> attempts, Guid logicalTurnId, Guid messageId)
    {
        // Claims the turn's attempts that have no message yet, plus those already on this message.
        // Attempts bound to a different message are left untouched. The returned list holds the
        // attempts that were set.
        var changed = attempts.Where(a => a.LogicalTurnId == logicalTurnId && (a.MessageId == null || a.MessageId == messageId)).ToList();
        foreach (var attempt in changed) attempt.MessageId = messageId;
        return changed;
    }
}

public sealed class RequestUsageSnapshot
{
    public Guid RequestId { get; set; }
    public Guid AgentId { get; set; }
    public long Revision { get; set; }
    public List<AgentAttempt> Attempts { get; set; } = new();
    public string? Origin { get; set; }
    public string? Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public TokenCostBreakdown Usage => RequestAccounting.Sum(Attempts);
    public TokenCostBreakdown ResidualUsage => RequestAccounting.Sum(Attempts.Where(a => a.MessageId == null));
    public bool UsageComplete => Attempts.Count > 0 && Attempts.All(a => a.Cost != null);
    public int ToolExecutions { get; set; }
    public long ToolDurationMs { get; set; }
    public long ToolResultBytes { get; set; }
    public long ProviderDurationMs => Attempts.Sum(a => a.DurationMs);
}
