/*
 * Translates agent-settings enums to and from their JSON string forms for both System.Text.Json
 * and Newtonsoft.Json. The field-type enum uses a fixed table of lowercase, partly hyphenated
 * names held in one static helper. The change-action and origin enums use the member name with its
 * first letter lowercased. Each converter delegates to the matching helper so both serializers
 * read and write the same strings, and each turns an unreadable value into its library's JSON
 * exception.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace Ixrovik.Settings;

internal static class AgentSettingsFieldTypeWire
{
    /// <summary>
    /// This is the exact inverse of TryParse below, so a member added to the enum needs an entry in
    /// both places. Writing a value with no entry, such as one cast from an undefined integer,
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Format(AgentSettingsFieldType value) => value switch
    {
        AgentSettingsFieldType.Text => "text",
        AgentSettingsFieldType.Multiline => "multiline",
        AgentSettingsFieldType.Richtext => "richtext",
        AgentSettingsFieldType.Checkbox => "checkbox",
        AgentSettingsFieldType.Number => "number",
        AgentSettingsFieldType.Droplist => "droplist",
        AgentSettingsFieldType.Reference => "reference",
        AgentSettingsFieldType.Multireference => "multireference",
        AgentSettingsFieldType.ContentReference => "content-reference",
        AgentSettingsFieldType.Json => "json",
        AgentSettingsFieldType.Script => "script",
        AgentSettingsFieldType.SvgIcon => "svg-icon",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown agent-settings field type.")
    };

    public static bool TryParse(string value, out AgentSettingsFieldType result)
    {
        // Matching is ordinal and case-sensitive, so "Text" or "svg_icon" fail, and a null value
        // also reaches the default branch.
        switch (value)
        {
            case "text": result = AgentSettingsFieldType.Text; return true;
            case "multiline": result = AgentSettingsFieldType.Multiline; return true;
            case "richtext": result = AgentSettingsFieldType.Richtext; return true;
            case "checkbox": result = AgentSettingsFieldType.Checkbox; return true;
            case "number": result = AgentSettingsFieldType.Number; return true;
            case "droplist": result = AgentSettingsFieldType.Droplist; return true;
            case "reference": result = AgentSettingsFieldType.Reference; return true;
            case "multireference": result = AgentSettingsFieldType.Multireference; return true;
            case "content-reference": result = AgentSettingsFieldType.ContentReference; return true;
            case "json": result = AgentSettingsFieldType.Json; return true;
            case "script": result = AgentSettingsFieldType.Script; return true;
            case "svg-icon": result = AgentSettingsFieldType.SvgIcon; return true;
            default:
                // The enum's zero value is set here only to satisfy the out parameter, so callers
                // must check the return value.
                result = default;
                return false;
        }
    }
}

public sealed class AgentSettingsFieldTypeSystemTextJsonConverter : System.Text.Json.Serialization.JsonConverter<AgentSettingsFieldType>
{
    public override AgentSettingsFieldType Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Any non-string token, such as a number or null, becomes null here and fails TryParse, so
        // field types can only be read from their string names.
        var value = reader.TokenType == System.Text.Json.JsonTokenType.String ? reader.GetString() : null;
        return AgentSettingsFieldTypeWire.TryParse(value, out var parsed)
            ? parsed
            : throw new System.Text.Json.JsonException($"'{value}' is not a Contract-v1 agent-settings field type.");
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, AgentSettingsFieldType value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(AgentSettingsFieldTypeWire.Format(value));
}

internal static class AgentSettingsCamelCaseEnumWire
{
    /// <summary>
    /// A member named SomeValue is written as "someValue". Only the first character changes, so a
    /// name like ABC becomes "aBC".
    /// </summary>
    public static string Format<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        var name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static bool TryParse<TEnum>(string value, out TEnum result) where TEnum : struct, Enum
    {
        // Parsing ignores case, so "someValue" maps back to SomeValue. Enum.TryParse also accepts
        // numeric strings such as "3", and IsDefined then rejects any that do not equal a declared
        // member.
        if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, ignoreCase: true, out result) && Enum.IsDefined(typeof(TEnum), result))
        {
            return true;
        }

        result = default;
        return false;
    }
}

public sealed class AgentSettingsCamelCaseEnumSystemTextJsonConverter<TEnum> : System.Text.Json.Serialization.JsonConverter<TEnum> where TEnum : struct, Enum
{
    public override TEnum Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Numeric tokens are accepted only when they fit in an Int32 and equal a declared member.
        // A number like 99 falls through, yields a null string and throws below.
        if (reader.TokenType == System.Text.Json.JsonTokenType.Number && reader.TryGetInt32(out var numericValue) && Enum.IsDefined(typeof(TEnum), numericValue))
        {
            return (TEnum)Enum.ToObject(typeof(TEnum), numericValue);
        }

        var value = reader.TokenType == System.Text.Json.JsonTokenType.String ? reader.GetString() : null;
        return AgentSettingsCamelCaseEnumWire.TryParse<TEnum>(value, out var parsed)
            ? parsed
            : throw new System.Text.Json.JsonException($"'{value}' is not a Contract-v1 {typeof(TEnum).Name} value.");
    }

    /// <summary>
    /// The camel-case name is always written, never the number, even when the value was read from a
    /// number.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, TEnum value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(AgentSettingsCamelCaseEnumWire.Format(value));
}

/// <summary>
/// This is the Newtonsoft counterpart for the two enums and their nullable forms listed in
/// CanConvert. Unlike the System.Text.Json version, it rejects numeric JSON tokens, because only
/// string tokens reach Enum.Parse.
/// </summary>
public sealed class AgentSettingsCamelCaseEnumNewtonsoftJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(AgentSettingsChangeAction)
               || objectType == typeof(AgentSettingsOrigin)
               || objectType == typeof(AgentSettingsChangeAction?)
               || objectType == typeof(AgentSettingsOrigin?);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        // A JSON null is allowed only for the nullable forms; for the plain enum it falls through
        // and throws below.
        if (reader.TokenType == JsonToken.Null && enumType != objectType)
        {
            return null;
        }

        var value = reader.TokenType == JsonToken.String ? reader.Value as string : null;
        if (!string.IsNullOrWhiteSpace(value))
        {
            try
            {
                // Enum.Parse throws ArgumentException for unknown names. It is swallowed here so
                // the caller sees a JsonSerializationException carrying the offending text.
                return Enum.Parse(enumType, value, ignoreCase: true);
            }
            catch (ArgumentException)
            {
            }
        }

        throw new JsonSerializationException($"'{value}' is not a Contract-v1 {enumType.Name} value.");
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        // This applies the same first-letter lowercasing as AgentSettingsCamelCaseEnumWire.Format,
        // so both serializers produce identical strings.
        var name = value.ToString() ?? string.Empty;
        writer.WriteValue(name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..]);
    }
}

public sealed class AgentSettingsFieldTypeNewtonsoftJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(AgentSettingsFieldType);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var value = reader.TokenType == JsonToken.String ? reader.Value as string : null;
        return AgentSettingsFieldTypeWire.TryParse(value, out var parsed)
            ? parsed
            : throw new JsonSerializationException($"'{value}' is not a Contract-v1 agent-settings field type.");
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // A null, or any value that is not a field type, throws instead of being written as JSON
        // null.
        if (value is not AgentSettingsFieldType fieldType)
        {
            throw new JsonSerializationException("Agent-settings field type cannot be null.");
        }

        writer.WriteValue(AgentSettingsFieldTypeWire.Format(fieldType));
    }
}
