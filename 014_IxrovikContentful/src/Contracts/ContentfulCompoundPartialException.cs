/*
 * Carries the evidence of a partially applied compound add inside an exception, using the
 * evidence's reason as the message.
 */
namespace Ixrovik.Contentful.Contracts;

/// <summary>Internal detail of a partially applied compound add.</summary>
internal sealed class ContentfulCompoundPartialException : Exception
{
    public ContentfulCompoundPartialException(ContentfulCompoundAddPartialEvidence evidence)
        : base(evidence?.Reason)
    {
        // The base call reads evidence?.Reason, so a null argument reaches this check and throws
        // ArgumentNullException rather than NullReferenceException.
        Evidence = evidence ?? throw new ArgumentNullException(nameof(evidence));
    }

    public ContentfulCompoundAddPartialEvidence Evidence { get; }
}
