using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>One change-log entry.</summary>
public sealed record ChangeEntry(
    long Seq, long Ord, [property: JsonPropertyName("ws")] string Workspace,
    string Uuid, string Path, string Action, string? Source, string User, string At,
    bool Owned = false);
