using Newtonsoft.Json;

namespace Ixrovik.ComponentConversion;

/// <summary>A compatible field the user should receive a generated instruction</summary>
public sealed class ConversionGenerateTarget
{
    /// <summary>The unique property key of the missing field</summary>
    [JsonProperty("key")]
    public string Key { get; set; }

    /// <summary>The missing field's name</summary>
    [JsonProperty("field")]
    public string Field { get; set; }

    /// <summary>The missing field's type; resolved to a description for the model</summary>
    [JsonIgnore]
    public string Type { get; set; }

    /// <summary>Human-readable description of what the field will hold</summary>
    [JsonProperty("type")]
    public string TypeDescription => DescribeType(Type);

    /// <summary>Model-generated or manually edited instruction</summary>
    [JsonProperty("instruction")]
    public string Instruction { get; set; }

    /// <summary>Model-generated or manually edited example value</summary>
    [JsonProperty("example", NullValueHandling = NullValueHandling.Ignore)]
    public string Example { get; set; }

    /// <summary>Normalized language of the example content</summary>
    [JsonProperty("exampleLanguage", NullValueHandling = NullValueHandling.Ignore)]
    public string ExampleLanguage { get; set; }

    /// <summary>
    /// Maps a field type to a plain-language description so the model knows what shape of content
    /// to write; the raw type name itself is never serialized.
    /// </summary>
    internal static string DescribeType(string type)
    {
        // Rich text is checked before the single-line test, so a rich-text type always gets the
        // HTML description even if it would also count as single line.
        if (FieldTypeCompatibility.GetCategory(type) == "rich-text")
            return "rich text (simple HTML allowed: p, h2, h3, strong, em, ul, ol, li, a, br)";
        // Any type that is neither rich text nor single line falls back to multi-line plain text,
        // so unknown or null types are described that way too.
        return FieldTypeCompatibility.IsSingleLine(type) ? "single line of plain text" : "plain text, line breaks allowed";
    }
}
