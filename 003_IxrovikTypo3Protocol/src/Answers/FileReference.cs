/*
 * Pairs a numeric reference id with its named fields, kept as raw JSON elements for later reading.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Answers;

public sealed record FileReference(
    [property: JsonPropertyName("reference")] long Reference,
    [property: JsonPropertyName("fields")] IReadOnlyDictionary<string, JsonElement> Fields);
