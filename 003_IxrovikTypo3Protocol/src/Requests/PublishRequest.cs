using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

// Names one record by table, uid and language, the way every change request names one.
public sealed record PublishRequest(
    string Table,
    long Uid,
    int Language,
    bool IncludeDescendants,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Expect = null);
