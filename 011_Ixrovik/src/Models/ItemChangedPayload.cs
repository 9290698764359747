namespace Ixrovik.Models
{
    using System;
    using Ixrovik.Operations;
    using Newtonsoft.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// ParentId appears both here and on Changes, and the two are set independently.
    /// </summary>
    [PreserveNames]
    public class ItemChangedPayload
    {
        public ItemDescriptor Item { get; set; }
        public string Action { get; set; }
        public ItemChangedDetails Changes { get; set; }
        public Guid? ParentId { get; set; }
        /// <summary>The edit session whose operation made the change; null for changes from elsewhere.</summary>
        public string SessionId { get; set; }
    }
}
