using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Handles prompt caching marker management for Anthropic API calls.
/// </summary>
public interface ICacheControlService
{
    /// <summary>
    /// Computes a dynamic threshold from the model's cache TTL and an assumed token-growth rate
    /// (tokens per second the user is expected to generate across multiple turns).
    /// </summary>
    int ComputeDynamicThreshold(AiModel aiModel, int assumedNewTokensPerTurn);

    /// <summary>
    /// Applies caching markers to messages using a sliding window approach.
    /// </summary>
    int ApplyCachingToMessages(
        List<ChatMessage> messages, 
        int dynamicThresholdTokens, 
        int currentMarkerIndex);
    
    /// <summary>
    /// Applies caching markers using an AI model configuration to compute the threshold automatically.
    /// </summary>
    int ApplyCachingToMessages(
        List<ChatMessage> messages, 
        AiModel aiModel, 
        int assumedNewTokensPerTurn, 
        int currentMarkerIndex);
    
    /// <summary>
    /// Updates token counts from API response and total tokens for next calculation.
    /// </summary>
    void UpdateTokenCounts(int numInputTokens, int numCachedTokens);

    /// <summary>
    /// Default fixed threshold used when the caller doesn't supply one.
    /// </summary>
    int DefaultThresholdTokens { get; }
}
