/*
 * Immutable revision reference with a token; Workspace maps to JSON property "ws".
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record MutationRevision([property: JsonPropertyName("ws")] string? Workspace, string? Uuid, string? Token);
