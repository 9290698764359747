namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Only PlaceholderKeys has pinned names for both serializers. PageItem's key follows
    /// serializer settings.
    /// </summary>
    [PreserveNames]
    public class GetPlaceholderInsertOptionsRequest
    {
        public ItemDescriptor PageItem { get; set; }
        [JsonPropertyAttribute("placeholderKeys")]
        [JsonPropertyName("placeholderKeys")]
        public List<string> PlaceholderKeys { get; set; }
        [JsonPropertyAttribute("layoutMode")]
        [JsonPropertyName("layoutMode")]
        public string LayoutMode { get; set; }
    }
}
