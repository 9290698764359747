using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// <c>GET /.well-known/connector/status</c> — installation-level health.
/// </summary>
public sealed record ConnectorStatus(
    string Installation,
    string Version,
    JsonElement? Audit,
    StatusKeys? Keys,
    StatusLog? Log,
    JsonElement? Nonces,
    JsonElement? RetryHorizon,
    JsonElement? Locks,
    StatusEvidence? Evidence,
    StatusPersistence? Persistence,
    StatusVersions? Versions,
    JsonElement? Observation,
    JsonElement? Preview,
    IReadOnlyDictionary<string, JsonElement> Roles,
    IReadOnlyList<string> Workspaces)
{
    /// <summary>
    /// Other code reads this key from Roles to judge whether the person role is installed, so
    /// renaming it changes that check. Any value besides undefined, null or false counts, so a
    /// string, number or true passes, and an object passes unless its "present" is false.
    /// </summary>
    public const string PersonRole = "ixrovik-person";

    /// <summary>
    /// Reports the person role as <i>present</i>: the role must be listed with a value that is not
    /// undefined, null or false, and an object value must not carry <c>present: false</c>.
    /// </summary>
    [JsonIgnore]
    public bool StatesPersonRole =>
        Roles is not null
        && Roles.TryGetValue(PersonRole, out var role)
        && role.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.False or JsonValueKind.Null)
        && (role.ValueKind != JsonValueKind.Object || !role.TryGetProperty("present", out var p) || p.ValueKind != JsonValueKind.False);
}
