namespace Ixrovik.Search;

/// <summary>
/// Generation mode for rebuild operations.
/// </summary>
public enum GenerationMode
{
    /// <summary>
    /// Automatic — choose based on pending count.
    /// </summary>
    Auto,

    /// <summary>
    /// Force batch mode for all embeddings.
    /// </summary>
    Batch,

    /// <summary>
    /// Force direct mode for all embeddings.
    /// </summary>
    Direct
}

/// <summary>
/// Embedding request kind values.
/// </summary>
public static class EmbeddingRequestKind
{
    /// <summary>
    /// These string values are stored with requests, so keep them stable.
    /// </summary>
    public const string Text = "text";
    public const string Image = "image";
}

/// <summary>
/// Embedding generation status values.
/// </summary>
public static class EmbeddingGenerationStatus
{
    /// <summary>
    /// A generation moves from Building to Active to Retired; only one is active at a time.
    /// </summary>
    public const string Building = "building";
    public const string Active = "active";
    public const string Retired = "retired";
}

/// <summary>
/// Coverage kinds for a store-view index.
/// </summary>
public static class StoreIndexCoverageKind
{
    /// <summary>
    /// Written as a string value, so renaming breaks readers that compare it.
    /// </summary>
    public const string NotIndexed = "not-indexed";
    public const string IndexedOnSave = "indexed-on-save";
}
