namespace Ixrovik.Settings;

/// <summary>Builds the search settings in force from the shipped values and the stored patch.</summary>
public static class SearchSettingsMerge
{
    /// <summary>
    /// The patch the store keeps after applying one update to what is stored: an unspecified member
    /// keeps the stored value, a cleared one becomes unspecified, and any other replaces it.
    /// </summary>
    public static SearchSettingsPatch Overlay(SearchSettingsPatch? stored, SearchSettingsPatch update)
    {
        var current = stored ?? new SearchSettingsPatch();
        return new SearchSettingsPatch
        {
            EmbeddingsModelId = Fold(current.EmbeddingsModelId, update.EmbeddingsModelId),
            EmbeddingsDimensions = Fold(current.EmbeddingsDimensions, update.EmbeddingsDimensions),
            InputsPerEmbeddingsRequest = Fold(current.InputsPerEmbeddingsRequest, update.InputsPerEmbeddingsRequest),
            ConcurrentEmbeddingsRequests = Fold(current.ConcurrentEmbeddingsRequests, update.ConcurrentEmbeddingsRequests),
            EmbeddingsMaxInputTokens = Fold(current.EmbeddingsMaxInputTokens, update.EmbeddingsMaxInputTokens),
            ValidationModelId = Fold(current.ValidationModelId, update.ValidationModelId),
        };
    }

    private static PatchValue<T> Fold<T>(PatchValue<T> stored, PatchValue<T> update)
    {
        if (!update.IsSpecified)
        {
            return stored;
        }

        return update.IsClear ? PatchValue<T>.Unspecified : update;
    }
}
