/*
 * Holds one field name, its optional raw JSON value and a reason string, mapped from JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record LocalizeEntry(
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("value")] JsonElement? Value,
    [property: JsonPropertyName("reason")] string Reason);
