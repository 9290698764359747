/*
 * Holds a plain, mutable tally of one usage's cost, split by category as decimal amounts and
 * integer token counts, with an optional per-name context breakdown. No arithmetic lives here, so
 * nothing keeps TotalCost or TotalTokens equal to the sum of their parts.
 */
using System.Collections.Generic;

namespace Ixrovik.Agents;

public class CostTracker
{
    public decimal TotalCost { get; set; }
    public decimal InputCost { get; set; }
    public decimal OutputCost { get; set; }
    public decimal CachedCost { get; set; }
    public decimal CacheWriteCost { get; set; }
    public decimal ImageCost { get; set; }
    public decimal ReviewCost { get; set; }
    /// <summary>
    /// ReviewTokens is a long while the other token counts are int.
    /// </summary>
    public long ReviewTokens { get; set; }
    public decimal MarkupCost { get; set; }
    public decimal ReportedCost { get; set; }
    public decimal InputAudioCost { get; set; }
    public decimal OutputAudioCost { get; set; }
    public decimal OutputImageCost { get; set; }

    public int ImageCount { get; set; }

    public int TotalTokens { get; set; }
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public int CachedTokens { get; set; }
    public int CacheWriteTokens { get; set; }
    public int InputAudioTokens { get; set; }
    public int OutputAudioTokens { get; set; }
    public int OutputImageTokens { get; set; }
    public int ReasoningTokens { get; set; }

    /// <summary>
    /// Starts as null until a caller assigns a dictionary.
    /// </summary>
    public Dictionary<string, int> ContextBreakdown { get; set; }
}
