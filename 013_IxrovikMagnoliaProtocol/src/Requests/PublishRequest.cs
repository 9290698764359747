/*
 * Immutable publish request for System.Text.Json; Workspace serializes as "ws".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <summary>
/// A null Expect is omitted from the output.
/// </summary>
public sealed record PublishRequest(
    [property: JsonPropertyName("ws")] string Workspace, 
    string Uuid, 
    bool IncludeDescendants, 
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] 
    IReadOnlyList<string> Expect);
