/*
 * The top-level request body: a collection name and its items, with the same JSON names under both
 * serializers.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class CreateItemCollectionRequest
    {
        [JsonProperty("name")]
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null, not empty, when the JSON omits items.
        /// </summary>
        [JsonProperty("items")]
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<CreateItemCollectionItem> Items { get; set; }
    }
}
