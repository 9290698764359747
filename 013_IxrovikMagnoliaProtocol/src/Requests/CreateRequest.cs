/*
 * Immutable create request body for System.Text.Json, with the workspace written under the JSON
 * key ws.
 */
namespace Ixrovik.Magnolia.Protocol.Requests;

using System.Text.Json.Serialization;

/// <summary>
/// Template and Properties are left out of the JSON when null, while an empty Properties map is
/// still written as an empty object.
/// </summary>
public sealed record CreateRequest(
    [property: JsonPropertyName("ws")] string Workspace,
    string Parent,
    string Name,
    string PrimaryType,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Template,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, PropertyWrite>? Properties);
