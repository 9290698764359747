/*
 * Provides two shared serializer configurations for license JSON: Newtonsoft settings that keep
 * dates in UTC, and System.Text.Json options whose two converters turn every DateTime and
 * DateTime? into a UTC calendar date written as yyyy-MM-dd. The converters normalise dates the
 * same way LicenseData.ToSignableJson does: Unspecified is relabelled as UTC, Local is converted,
 * and the time of day is dropped. Both converters read and write dates identically and differ only
 * in how they handle null and empty values.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using SysTextJson = System.Text.Json;

namespace Ixrovik.Licensing
{
    /// <summary>
    /// JSON settings for license data.
    ///
    /// <para>Newtonsoft side: dates are read and written as UTC.</para>
    ///
    /// <para>System.Text.Json side: DateTime and nullable DateTime values are written as UTC date-only
    /// (<c>yyyy-MM-dd</c>) strings and read back as UTC dates; null round-trips to null.</para>
    /// </summary>
    public static class LicenseJsonOptions
    {
        /// <summary>
        /// DateTimeZoneHandling.Utc converts dates to UTC on both read and write, and
        /// DateParseHandling.DateTime turns date-like strings into DateTime rather than leaving
        /// them as strings.
        /// </summary>
        public static JsonSerializerSettings NewtonsoftUtcSettings { get; } = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.DateTime
        };

        /// <summary>
        /// The converters apply to DateTime and DateTime? properties such as IssuedAt, ExpiresAt
        /// and MaxBuildDate, so with these options none of them keeps a time component.
        /// </summary>
        public static SysTextJson.JsonSerializerOptions SystemTextJsonOptions { get; }
            = new SysTextJson.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                WriteIndented = true,
                Converters = { new DateOnlyDateTimeConverter(), new DateOnlyNullableDateTimeConverter() }
            };

        private sealed class DateOnlyDateTimeConverter : SysTextJson.Serialization.JsonConverter<DateTime>
        {
            public override DateTime Read(
                ref SysTextJson.Utf8JsonReader reader,
                Type typeToConvert,
                SysTextJson.JsonSerializerOptions options)
            {
                string s = reader.GetString();
                // An empty string gives default(DateTime), which is MinValue with kind
                // Unspecified, rather than an error.
                if (string.IsNullOrEmpty(s))
                    return default;

                // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal
                // shifts one with an offset to UTC. For example, 23:30 at offset -02:00 becomes
                // 01:30 UTC, so the returned date is the next day.
                if (DateTime.TryParse(s,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime parsed))
                {
                    DateTime u = parsed.Kind == DateTimeKind.Utc
                        ? parsed
                        : parsed.ToUniversalTime();
                    // Dropping the time gives a midnight value, so two readings of the same day
                    // compare equal.
                    return u.Date;
                }

                // A non-empty string that cannot be parsed fails the whole deserialization.
                throw new SysTextJson.JsonException("Invalid date: " + s);
            }

            public override void Write(
                SysTextJson.Utf8JsonWriter writer,
                DateTime value,
                SysTextJson.JsonSerializerOptions options)
            {
                // Unspecified values are relabelled rather than shifted, while Local values are
                // converted. A Local 01:00 at UTC+2 is therefore written as the previous day.
                DateTime u = value.Kind switch
                {
                    DateTimeKind.Utc => value.Date,
                    DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc).Date,
                    _ => value.ToUniversalTime().Date
                };
                writer.WriteStringValue(u.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        private sealed class DateOnlyNullableDateTimeConverter : SysTextJson.Serialization.JsonConverter<DateTime?>
        {
            public override DateTime? Read(
                ref SysTextJson.Utf8JsonReader reader,
                Type typeToConvert,
                SysTextJson.JsonSerializerOptions options)
            {
                // A JSON null maps to a null DateTime? instead of reaching GetString.
                if (reader.TokenType == SysTextJson.JsonTokenType.Null)
                    return null;

                string s = reader.GetString();
                // Unlike the non-nullable converter, an empty string yields null here, not
                // MinValue.
                if (string.IsNullOrEmpty(s))
                    return null;

                if (DateTime.TryParse(s,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out DateTime parsed))
                {
                    DateTime u = parsed.Kind == DateTimeKind.Utc
                        ? parsed
                        : parsed.ToUniversalTime();
                    return u.Date;
                }

                throw new SysTextJson.JsonException("Invalid date: " + s);
            }

            public override void Write(
                SysTextJson.Utf8JsonWriter writer,
                DateTime? value,
                SysTextJson.JsonSerializerOptions options)
            {
                if (value == null)
                {
                    writer.WriteNullValue();
                    return;
                }

                DateTime v = value.Value;
                DateTime u = v.Kind switch
                {
                    DateTimeKind.Utc => v.Date,
                    DateTimeKind.Unspecified => DateTime.SpecifyKind(v, DateTimeKind.Utc).Date,
                    _ => v.ToUniversalTime().Date
                };
                writer.WriteStringValue(u.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
    }
}
