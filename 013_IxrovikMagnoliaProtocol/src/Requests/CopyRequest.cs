/*
 * Immutable copy request body for System.Text.Json, with the workspace written under the JSON key
 * ws.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

using System.Text.Json.Serialization;

/// <summary>
/// Name and Position are left out of the JSON when null, not written as null.
/// </summary>
public sealed record CopyRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Uuid,
    string Parent,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Position,
    bool Descendants,
    IReadOnlyList<string> Expect);
