namespace Ixrovik.Contentful;

/// <summary>What a Contentful link points at: an entry or an asset.</summary>
public enum ContentfulLinkTargetKind
{
    Entry,
    Asset,
}
