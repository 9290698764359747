namespace Ixrovik.Settings.Services;

/// <summary>
/// Whether a run's extended cost and token figures are worth adding to an agent's stored totals.
/// </summary>
public static class ExtendedCostPersistencePolicy
{
    /// <summary>
    /// True when any figure is nonzero; adding only zeros would change no total, so no write is made.
    /// </summary>
    public static bool ShouldPersist(
        decimal markupCost,
        decimal reportedCost,
        decimal inputAudioCost,
        decimal outputAudioCost,
        decimal outputImageCost,
        int inputAudioTokens,
        int outputAudioTokens,
        int outputImageTokens,
        int reasoningTokens)
        => markupCost != 0m
            || reportedCost != 0m
            || inputAudioCost != 0m
            || outputAudioCost != 0m
            || outputImageCost != 0m
            || inputAudioTokens != 0
            || outputAudioTokens != 0
            || outputImageTokens != 0
            || reasoningTokens != 0;
}
