using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Umbraco.Protocol;

/// <summary>
///     Reads ISO 8601 timestamps and writes them in UTC, so the same instant always yields the same text.
/// </summary>
internal sealed class UtcInstantJsonConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A token that is not a string, or not ISO 8601, fails here.
        if (reader.TryGetDateTime(out var dateTime) is false)
        {
            throw new JsonException("A date of the Ixrovik package API is not an ISO 8601 date.");
        }

        // An offset-less payload is taken as UTC rather than converted to the local zone.
        return dateTime.Kind is DateTimeKind.Unspecified
            ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc))
            : reader.GetDateTimeOffset();
    }

    /// <summary>
    /// Writing UtcDateTime emits a Z-suffixed UTC string, so two values for the same instant with
    /// different offsets serialize to identical text; the original offset is not preserved.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UtcDateTime);
}
