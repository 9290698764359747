namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Has no JSON attributes, so its wire names depend on serializer settings.
    /// </summary>
    [PreserveNames]
    public class MediaUrlResponse
    {
        public string Url { get; set; }
        public Guid ItemId { get; set; }
        public string Alt { get; set; }
        public string Caption { get; set; }
    }
}
