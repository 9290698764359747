namespace Ixrovik.Contentful.Contracts;

/// <summary>Marker vocabulary shared by the Contentful provider's entry and asset write pipelines.</summary>
public static class ContentfulMarkerVocabulary
{
    /// <summary>Live preview marker.</summary>
    public const string LivePreview = "contentful-live-preview";

    /// <summary>Entry payload kind discriminator.</summary>
    public const string EntryKind = "entry";

    /// <summary>Asset payload kind discriminator.</summary>
    public const string AssetKind = "asset";
}
