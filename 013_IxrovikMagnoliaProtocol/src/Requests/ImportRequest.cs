/*
 * Immutable import request body; the workspace is serialized under the key ws.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

using System.Text.Json.Serialization;

/// <summary>
/// Position is left out of the JSON when null.
/// </summary>
public sealed record ImportRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Parent,
    string Export,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Position,
    IReadOnlyList<string> Expect);
