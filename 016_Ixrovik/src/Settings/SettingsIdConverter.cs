/*
 * Two converters, one per JSON library, write a SettingsId as its hyphenated string and read it
 * back through SettingsId.TryParse. Unparseable text becomes each library's own serialization
 * exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Settings;

/// <summary>
/// Reads the id from a JSON string and writes it in its <see cref="SettingsId.ToString"/> form. A JSON null
/// reads as <see cref="SettingsId.Empty"/>, or as null for a <see cref="Nullable{SettingsId}"/> target.
/// </summary>
public sealed class SettingsIdNewtonsoftConverter : Newtonsoft.Json.JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(SettingsId) || objectType == typeof(SettingsId?);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        // A JSON null maps to null only for a nullable target; a plain SettingsId target gets
        // Empty instead.
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(SettingsId?) ? null : SettingsId.Empty;

        // The token's value goes through ToString, so a non-string token is parsed from its text
        // form. Text that is not a GUID throws with that text in the message.
        var text = reader.Value?.ToString();
        return SettingsId.TryParse(text, out var id)
            ? id
            : throw new JsonSerializationException($"Invalid {nameof(SettingsId)} value '{text}'.");
    }

    public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }
        writer.WriteValue(((SettingsId)value).ToString());
    }
}

public sealed class SettingsIdJsonConverter : System.Text.Json.Serialization.JsonConverter<SettingsId>
{
    public override SettingsId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null reaching this method yields a null string, which TryParse rejects, so the
        // read throws.
        var text = reader.GetString();
        return SettingsId.TryParse(text, out var id)
            ? id
            : throw new System.Text.Json.JsonException($"Invalid {nameof(SettingsId)} value '{text}'.");
    }

    public override void Write(Utf8JsonWriter writer, SettingsId value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
