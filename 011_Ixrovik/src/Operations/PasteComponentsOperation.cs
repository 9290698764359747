using System.Collections.Generic;

namespace Ixrovik.Operations
{
    /// <summary>
    /// A paste of components from a source page; the id map is excluded from JSON.
    /// </summary>
    public class PasteComponentsOperation : ComponentInsertOperation
    {
        public ItemDescriptor SourcePageItem { get; set; }
        public List<string> SourceComponentIds { get; set; }
        public string TargetParentComponentId { get; set; }

        /// <summary>Resolved mapping (source component id → pasted component id).</summary>
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, string> IdMap { get; set; }

        public List<string> ComponentIds { get; set; }
    }
}
