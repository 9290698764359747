namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Only System.Text.Json names are pinned here. Newtonsoft.Json ignores JsonPropertyName and
    /// falls back to its own naming.
    /// </summary>
    [PreserveNames]
    public class GetDropLinkOptionsRequest
    {
        [JsonPropertyName("item")] public ItemDescriptor Item { get; set; }
        [JsonPropertyName("fieldId")] public Guid FieldId { get; set; }
        [JsonPropertyName("page")] public ItemDescriptor Page { get; set; }
        [JsonPropertyName("scope")] public string Scope { get; set; }
        [JsonPropertyName("types")] public List<string> Types { get; set; }
        [JsonPropertyName("continuation")] public string Continuation { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; }
    }
}
