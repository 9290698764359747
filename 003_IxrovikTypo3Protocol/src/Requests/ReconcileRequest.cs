using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

// A read, so no expectation.
public sealed record ReconcileRequest(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Continuation = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Limit = null);
