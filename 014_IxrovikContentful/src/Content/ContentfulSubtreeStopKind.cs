namespace Ixrovik.Content;

/// <summary>Why a walk over a Contentful subtree stopped before it finished.</summary>
public enum ContentfulSubtreeStopKind
{
    /// <summary>A call for one entry failed.</summary>
    Failed,

    /// <summary>A child entry appeared under an entry after it was read.</summary>
    ChildAppeared,

    /// <summary>An entry could not be unpublished.</summary>
    Unpublished,

    /// <summary>An entry changed while the walk held its version.</summary>
    Conflict,
}
