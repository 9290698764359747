namespace Ixrovik.Settings;

/// <summary>The AI search settings in effect: the embeddings model and its batching limits, and the validation model.</summary>
public class SearchSettings
{
    public SettingsId? EmbeddingsModelId { get; set; }

    /// <summary>Vector size asked of the model; null leaves it to the model.</summary>
    public int? EmbeddingsDimensions { get; set; }

    public int InputsPerEmbeddingsRequest { get; set; }
    public int ConcurrentEmbeddingsRequests { get; set; }
    public int EmbeddingsMaxInputTokens { get; set; }

    /// <summary>The model that checks search answers.</summary>
    public SettingsId? ValidationModelId { get; set; }

    /// <summary>Makes a shallow copy of the value.</summary>
    public SearchSettings Clone() => (SearchSettings)MemberwiseClone();
}
