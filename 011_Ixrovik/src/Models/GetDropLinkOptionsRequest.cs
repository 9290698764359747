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
    }
}
