/*
 * Maps one file's JSON description by snake_case keys: storage number, identifier, name and type
 * strings, size, SHA-1 text, a missing flag, pixel dimensions and public URL.
 */
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// Size, Missing, Width and Height are not nullable, so a key absent from the JSON leaves them at
/// zero or false.
/// </summary>
public sealed record FileFacts(
    [property: JsonPropertyName("storage")] long Storage,
    [property: JsonPropertyName("identifier")] string Identifier,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("extension")] string? Extension,
    [property: JsonPropertyName("mime_type")] string? MimeType,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha1")] string? Sha1,
    [property: JsonPropertyName("missing")] bool Missing,
    [property: JsonPropertyName("width")] int Width,
    [property: JsonPropertyName("height")] int Height,
    [property: JsonPropertyName("public_url")] string? PublicUrl);
