using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Requests;

/// <remarks>Passing <see cref="Owned"/> marks the uuids as owned by the caller. Absent / false leaves ownership untouched and is omitted from the wire.</remarks>
public sealed record NodeBatchRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    IReadOnlyList<string> Uuids,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Owned = false);
