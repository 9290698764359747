/*
 * Holds a parsed relevance reply: model, token counts, optional cost, and per-candidate scores
 * keyed case-insensitively by id.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Search;

public sealed class TypeSafeRelevanceResponse
{
	public string Model { get; set; }

	public int InputTokens { get; set; }

	public int OutputTokens { get; set; }

	public decimal? Cost { get; set; }

	public Dictionary<string, double> Scores { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
}
