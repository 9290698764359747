namespace Ixrovik.Contentful.Cma;

/// <summary>The outcome of revoking a token.</summary>
public enum ContentfulTokenRevocation
{
    /// <summary>
    /// Values start at one, so an unset default of zero matches no outcome.
    /// </summary>
    Revoked = 1,
    AlreadyEnded = 2,
    NotIdentified = 3,
    NotConfirmed = 4,
}
