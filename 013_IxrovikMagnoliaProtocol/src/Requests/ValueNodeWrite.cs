/*
 * Recursive node payload: properties plus optional string-keyed child nodes of the same type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <summary>
/// Nodes and Copy default to null and are then omitted.
/// </summary>
public sealed record ValueNodeWrite(
    IReadOnlyDictionary<string, PropertyWrite> Properties,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, ValueNodeWrite> Nodes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Copy = null
);
