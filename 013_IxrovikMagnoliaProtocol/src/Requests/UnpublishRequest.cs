/*
 * Immutable unpublish request; Workspace serializes under the JSON key "ws".
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

public sealed record UnpublishRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Uuid
);
