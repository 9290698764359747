/*
 * Immutable delete request body; the workspace is serialized under the key ws.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

using System.Text.Json.Serialization;

public sealed record DeleteRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Uuid,
    IReadOnlyList<string> Expect);
