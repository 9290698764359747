using Newtonsoft.Json;

namespace Ixrovik.Settings;

/// <summary>
/// Reads and writes a <see cref="PatchValue{T}"/> as its bare value through Newtonsoft.Json, so a
/// request body binds a sent field (JSON null included) as specified.
/// </summary>
public sealed class PatchValueNewtonsoftConverter : Newtonsoft.Json.JsonConverter
{
    public override bool CanConvert(Type objectType) =>
        objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(PatchValue<>);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        var valueType = objectType.GetGenericArguments()[0];
        var value = reader.TokenType == JsonToken.Null ? null : serializer.Deserialize(reader, valueType);
        return objectType.GetMethod(nameof(PatchValue<object>.Of))!.Invoke(null, [value]);
    }

    public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        serializer.Serialize(writer, value?.GetType().GetProperty(nameof(PatchValue<object>.Value))!.GetValue(value));
    }
}
