/*
 * One property entry of an upsert request, matched by PropertyKey, with JSON names pinned alike
 * for Newtonsoft.Json and System.Text.Json.
 */
namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Newtonsoft.Json;

    [PreserveNames]
    public class ProjectPropertyUpsertInput
    {
        [JsonProperty("propertyKey")]
        [System.Text.Json.Serialization.JsonPropertyName("propertyKey")]
        public string PropertyKey { get; set; }
        [JsonProperty("valueType")]
        [System.Text.Json.Serialization.JsonPropertyName("valueType")]
        public string ValueType { get; set; }
        [JsonProperty("stringValue")]
        [System.Text.Json.Serialization.JsonPropertyName("stringValue")]
        public string StringValue { get; set; }
        /// <summary>
        /// Nullable, so the key may be absent or null in JSON; a value that is present must be a
        /// Guid string for either serializer to read it.
        /// </summary>
        [JsonProperty("itemCollectionId")]
        [System.Text.Json.Serialization.JsonPropertyName("itemCollectionId")]
        public Guid? ItemCollectionId { get; set; }
    }
}
