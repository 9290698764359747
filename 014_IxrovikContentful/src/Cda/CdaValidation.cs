using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Contentful.Cda;

/// <summary>
/// One validation rule of a Contentful field. The linked content types and the pattern are read
/// out; every other rule stays as its raw value under its name.
/// </summary>
public sealed class CdaValidation
{
    public List<string>? LinkContentType { get; set; }

    public CdaRegexp? Regexp { get; set; }

    public string? Message { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Constraints { get; set; }

    /// <summary>The names of the rules this validation holds.</summary>
    [JsonIgnore]
    public IEnumerable<string> Kinds
    {
        get
        {
            if (LinkContentType is not null) yield return "linkContentType";
            if (Regexp is not null) yield return "regexp";
            foreach (var name in Constraints?.Keys ?? Enumerable.Empty<string>())
                yield return name;
        }
    }
}
