namespace Ixrovik.Contentful.Mapping.RichText;

/// <summary>
/// Raised when marked-up text cannot be written back into Contentful without losing
/// content that was neither seen nor changed.
/// </summary>
public sealed class RichTextNotRepresentableException : Exception
{
    /// <summary>
    /// Thrown instead of writing back a lossy document, so no unseen content is dropped silently.
    /// </summary>
    public RichTextNotRepresentableException(string message) : base(message)
    {
    }
}
