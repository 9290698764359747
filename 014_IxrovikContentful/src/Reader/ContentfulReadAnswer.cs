using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Reader;

/// <summary>
///     What one read made. A status plus a document, and enough for the provider to map the
///     answer onto <see cref="Ixrovik.Core.ProviderResponse"/> without the transport knowing
///     anything about Ixrovik's wire shapes.
/// </summary>
internal sealed record ContentfulReadAnswer(ContentfulReadStatus Status, JsonObject Document = null)
{
    /// <summary>
    /// These properties are re-declared with init so that a with-copy can replace the status or
    /// document; each one takes its initial value from the matching constructor parameter.
    /// </summary>
    public ContentfulReadStatus Status { get; init; } = Status;
    public JsonObject Document { get; init; } = Document;
}
