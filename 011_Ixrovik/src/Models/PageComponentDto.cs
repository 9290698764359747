using Newtonsoft.Json;
using Ixrovik.Operations;
using System;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class PageComponentDto
    {
        /// <summary>
        /// Id, Name and Type use null-forgiving defaults, so they are expected to be set before
        /// sending.
        /// </summary>
        public string Id { get; set; } = null!;

        public string Name { get; set; } = null!;

        public string Type { get; set; } = null!;

        public string? Placeholder { get; set; }

        public ItemDescriptor? DataSourceItem { get; set; }

        /// <summary>
        /// Only this nullable member is dropped from Newtonsoft output when null; the others are
        /// written as explicit nulls.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? DataSourceReference { get; set; }

        public string? RenderingItemId { get; set; }

        public string? RenderingItemName { get; set; }

        public bool IsShared { get; set; }

        public bool HasPersonalization { get; set; }
    }
}
