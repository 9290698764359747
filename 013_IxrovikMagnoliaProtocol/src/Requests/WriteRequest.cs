/*
 * Immutable write request addressed by Workspace (JSON "ws") and Uuid, with optional files, nested
 * nodes, removal flag and positions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <summary>
/// Null optional members are omitted; Remove is written only when true, since its false default is
/// skipped.
/// </summary>
public sealed record WriteRequest(
    [property: JsonPropertyName("ws")] 
    string Workspace,

    string Uuid,
    IReadOnlyDictionary<string, PropertyWrite> Properties,
    IReadOnlyList<string> Expect,

    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, FileWrite> Files = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, ValueNodeWrite> Nodes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool Remove = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyDictionary<string, int> Positions = null
);
