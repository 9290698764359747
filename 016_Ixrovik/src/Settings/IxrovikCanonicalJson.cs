using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixrovik.Settings;

/// <summary>
/// The canonical JSON form settings hashes are taken from: object properties sorted ordinally by
/// name, no whitespace, every value otherwise as System.Text.Json writes it. Two documents that
/// differ only in formatting or property order have the same canonical text and the same hash.
/// </summary>
public static class IxrovikCanonicalJson
{
    /// <summary>The only canonical form there is so far.</summary>
    private const int CurrentVersion = 1;

    /// <summary>The value serialized with default options, then canonicalized.</summary>
    public static string Serialize<T>(T value) => Canonicalize(JsonSerializer.Serialize(value));

    /// <summary>Lowercase hex SHA-256 of the value's canonical JSON.</summary>
    public static string ComputeHash<T>(T value, int version = CurrentVersion) =>
        ComputeJsonHash(JsonSerializer.Serialize(value), version);

    /// <summary>
    /// Lowercase hex SHA-256 of the canonical form of <paramref name="json"/>. Malformed JSON
    /// throws <see cref="JsonException"/>.
    /// </summary>
    public static string ComputeJsonHash(string json, int version = CurrentVersion)
    {
        if (version != CurrentVersion)
            throw new ArgumentOutOfRangeException(nameof(version), version, "Unknown canonical JSON version.");

        var bytes = System.Text.Encoding.UTF8.GetBytes(Canonicalize(json));
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string Canonicalize(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            Write(writer, document.RootElement);
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Write(writer, item);
                }

                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
