/*
 * Immutable provider and support pair; Note is left out of JSON output when null.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikDatabaseStatus(
    string Provider,
    string Support,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Note = null);
