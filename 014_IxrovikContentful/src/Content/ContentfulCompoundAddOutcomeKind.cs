namespace Ixrovik.Content;

/// <summary>How a Contentful add of several writes ended.</summary>
public enum ContentfulCompoundAddOutcomeKind
{
    /// <summary>Every write was acknowledged.</summary>
    Acknowledged,

    /// <summary>Refused before anything was written.</summary>
    RefusedBeforeEffects,

    /// <summary>Some writes may have taken effect.</summary>
    PartialOrUncertain,
}
