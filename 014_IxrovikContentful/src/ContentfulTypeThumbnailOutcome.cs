namespace Ixrovik.Contentful;

/// <summary>How a type thumbnail write ended.</summary>
public enum ContentfulTypeThumbnailOutcome
{
    /// <summary>The thumbnail was stored.</summary>
    Written,

    /// <summary>The stored thumbnail had moved past the expected revision; nothing was written.</summary>
    Stale,

    /// <summary>The picked medium maps to no asset the space holds; nothing was written.</summary>
    MediumNotHeld
}
