/*
 * Holds the JSON shape returned for component properties; the Newtonsoft attributes fix the
 * camelCase wire names.
 */
#nullable disable
using Newtonsoft.Json;

namespace Ixrovik.Models;

/// <summary>
/// Response shape of <c>Shell/ComponentProps</c>.
/// </summary>
[PreserveNames]
public class ComponentPropsResult
{
    [JsonProperty("components")]
    public object Components { get; set; }

    [JsonProperty("pagePlaceholders")]
    public object PagePlaceholders { get; set; }

    /// <summary>
    /// Left out of the serialized JSON when null, like DatasourcePreparation below; Components and
    /// PagePlaceholders are written as null instead.
    /// </summary>
    [JsonProperty("componentContent", NullValueHandling = NullValueHandling.Ignore)]
    public string ComponentContent { get; set; }

    [JsonProperty("datasourcePreparation", NullValueHandling = NullValueHandling.Ignore)]
    public string DatasourcePreparation { get; set; }
}
