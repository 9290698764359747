using System.Text.Json;

namespace Ixrovik.Typo3.Protocol.Answers;

/// <summary>
/// A leaf field of a content element's schema.
/// </summary>
/// <param name="ReadOnly">
/// Why the daemon will not write the field, absent when it will.
/// </param>
public sealed record SchemaField(
    string Type,
    string Label,
    string Kind,
    bool Exclude,
    string Translation,
    bool AllowLanguageSynchronization,
    bool Required,
    IReadOnlyDictionary<string, JsonElement>? Config = null,
    IReadOnlyList<SchemaItem>? Items = null,
    string? ReadOnly = null);
