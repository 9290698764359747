namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// The bools are nullable, so "not reported" (null) differs from "unchanged" (false).
    /// </summary>
    [PreserveNames]
    public class ItemChangedDetails
    {
        public string[] Fields { get; set; }
        public bool? Children { get; set; }
        public object Properties { get; set; }
        public bool? Versions { get; set; }
        /// <summary>Whether a version was added or removed; set only with Versions.</summary>
        public string VersionAction { get; set; }
        public Guid? ParentId { get; set; }
    }
}
