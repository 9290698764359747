/*
 * Record holding a type, workspace and uuid, with the workspace serialized under the key ws.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

using System.Text.Json.Serialization;

public sealed record FileWrite(
    string Type,
    [property: JsonPropertyName("ws")] string Workspace,
    string Uuid);
