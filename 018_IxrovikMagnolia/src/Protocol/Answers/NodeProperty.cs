using System.Text.Json;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One stored property of a node, framed with its own Magnolia <paramref name="Type"/>. A
/// single-valued property carries <paramref name="Value"/>; a multi-valued one carries
/// <paramref name="Values"/> (possibly empty) instead.
/// </summary>
public sealed record NodeProperty(string Type, JsonElement? Value = null, IReadOnlyList<JsonElement>? Values = null)
{
    /// <summary>Whether the property is multi-valued: it carries a value list.</summary>
    public bool IsMultiple => Values is not null;
}
