/*
 * One entry of a create-collection request: an item descriptor and whether its subitems are
 * included. It uses the same JSON names for Newtonsoft.Json and System.Text.Json.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class CreateItemCollectionItem
    {
        /// <summary>
        /// Nothing here requires it, so an omitted descriptor deserializes as null.
        /// </summary>
        [JsonProperty("descriptor")]
        [System.Text.Json.Serialization.JsonPropertyName("descriptor")]
        public CreateItemCollectionDescriptor Descriptor { get; set; }
        /// <summary>
        /// Defaults to false when the JSON omits it.
        /// </summary>
        [JsonProperty("includeSubitems")]
        [System.Text.Json.Serialization.JsonPropertyName("includeSubitems")]
        public bool IncludeSubitems { get; set; }
    }
}
