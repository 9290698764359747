using System.Collections.Generic;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Contract surface for cache-control marker decisions. The caching service
/// inspects message history, chooses where to place Anthropic-style cache markers,
/// translates them into provider-shaped cache-control entries, and persists the
/// current marker index on the agent so the next turn keeps the same cache anchor.
/// </summary>
/// <remarks>
/// Markers actually applied per turn top out at two — the most recently
/// appended previous-turn tool result plus the latest assistant decision — see
/// <c>CacheControlService</c> for why the implementation deliberately stops
/// planting markers on tool-call arguments, tool definitions, or wrapped JSON
/// envelopes. The 4-marker Anthropic limit remains the wire-format ceiling.
/// </remarks>
public interface ICacheControlService
{
    /// <summary>
    /// The default cost threshold, in tokens.
    /// </summary>
    int DefaultThresholdTokens { get; }

    /// <summary>
    /// Computes the dynamic cost threshold for the next turn from the model's
    /// output-token ceiling, with a floor of <see cref="AiModel.MinimumWriteTokens"/>.
    /// </summary>
    int ComputeDynamicThreshold(AiModel aiModel, int assumedNewTokensPerTurn);

    /// <summary>
    /// Decides where to place cache markers and injects provider-specific
    /// cache-control entries into the matching messages, using the pre-computed
    /// threshold. Returns the chosen marker index.
    /// </summary>
    int ApplyCachingToMessages(List<ChatMessage> messages, int dynamicThresholdTokens, int currentMarkerIndex);

    /// <summary>
    /// Convenience overload that computes the threshold from a model and an
    /// assumed-tokens-per-turn estimate, then applies the cache markers.
    /// </summary>
    int ApplyCachingToMessages(List<ChatMessage> messages, AiModel aiModel, int assumedNewTokensPerTurn,
        int currentMarkerIndex);

    /// <summary>
    /// Folds one turn's usage into the running session, and logs. A turn
    /// that wrote cache entries satisfied the promise of the marker it used, so the
    /// index advanced to that marker; a turn that wrote nothing leaves it unchanged.
    /// </summary>
    void UpdateTokenCounts(int numInputTokens, int numCachedTokens);
    /// <summary>
    /// This overload also takes cache-write tokens, which decide whether the marker index advances;
    /// the returned string is the log text.
    /// </summary>
    string UpdateTokenCounts(int numInputTokens, int numCachedTokens, int numCacheWriteTokens);
}
