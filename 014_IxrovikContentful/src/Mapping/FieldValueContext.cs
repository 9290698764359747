namespace Ixrovik.Contentful.Mapping;

/// <summary>
/// Guid↔id resolution the field mapper needs at value-conversion time.
/// </summary>
public sealed class FieldValueContext
{
    /// <summary>Contentful primary id → the Ixrovik guid minted for that entry, or null if unknown.</summary>
    public required Func<string, Guid?> ResolveEntry { get; init; }

    /// <summary>Contentful primary id → the Ixrovik guid minted for that asset, or null if unknown.</summary>
    public required Func<string, Guid?> ResolveAsset { get; init; }

    /// <summary>A URL for a resolved asset id.</summary>
    public required Func<string, string> AssetUrl { get; init; }
}
