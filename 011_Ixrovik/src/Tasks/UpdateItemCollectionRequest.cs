using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using Ixrovik.Models;

namespace Ixrovik.Tasks;

/// <summary>
/// Replaces the items of an item collection. The id is text so that one that does not parse is
/// answered with a bad request rather than failing model binding.
/// </summary>
[PreserveNames]
public class UpdateItemCollectionRequest
{
    [JsonProperty("collectionId")]
    [JsonPropertyName("collectionId")]
    public string CollectionId { get; set; }

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonProperty("items")]
    [JsonPropertyName("items")]
    public List<CreateItemCollectionItem> Items { get; set; }
}
