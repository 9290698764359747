/*
 * Immutable owner reference whose Workspace is serialized to JSON as "ws".
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Answers;

public sealed record MutationOwner([property: JsonPropertyName("ws")] string? Workspace, string? Uuid);
