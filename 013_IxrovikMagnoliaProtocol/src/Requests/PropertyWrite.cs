using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <summary>A single property write or multi-property write, serialised as one JSON object.</summary>
/// <remarks>The two factory methods are the seam where the wire shape is enforced: a write carries either <see cref="Value"/> or <see cref="Values"/>, never both.</remarks>
public sealed record PropertyWrite(
    string Type,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Values)
{
    /// <summary>
    /// Value is checked here rather than in the record because WhenWritingNull would silently drop
    /// a null Value, leaving a write with neither field on the wire.
    /// </summary>
    public static PropertyWrite Single(string type, string value) => new(type, value ?? throw new ArgumentNullException(nameof(value)), null);

    /// <summary>
    /// An empty list passes this check and is serialised as an empty Values array, unlike null,
    /// which is refused.
    /// </summary>
    public static PropertyWrite Multiple(string type, IReadOnlyList<string> values) => new(type, null, values ?? throw new ArgumentNullException(nameof(values)));
}
