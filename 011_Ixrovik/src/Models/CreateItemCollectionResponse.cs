namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class CreateItemCollectionResponse
    {
        /// <summary>
        /// A string here, while ProjectProperty.ItemCollectionId is a Guid?, so the value must
        /// parse as a Guid to be stored there.
        /// </summary>
        [JsonProperty("collectionId")]
        [System.Text.Json.Serialization.JsonPropertyName("collectionId")]
        public string CollectionId { get; set; }
    }
}
