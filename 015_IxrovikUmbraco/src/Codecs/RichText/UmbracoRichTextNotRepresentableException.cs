using System;

namespace Ixrovik.Umbraco.Codecs.RichText;

/// <summary>
/// Thrown when a field cannot be read as rich text, naming the reason
/// (<see cref="UmbracoRichTextRefusalKind" /> and message).
/// </summary>
internal sealed class UmbracoRichTextNotRepresentableException : Exception
{
    /// <summary>
    /// The message is the bare detail; Reason adds the kind, so callers needing the full refusal
    /// text should use Reason, not Message.
    /// </summary>
    public UmbracoRichTextNotRepresentableException(UmbracoRichTextRefusalKind kind, string message)
        : base(message) => Kind = kind;

    /// <summary>The refusal's classification.</summary>
    public UmbracoRichTextRefusalKind Kind { get; }

    /// <summary>The refusal's <c>reason</c> string.</summary>
    public string Reason => $"Rich text not representable ({Kind}): {Message}";
}
