using System.Collections.Generic;

namespace Ixrovik.Operations
{
    public class PublishItemOperation : EditOperation
    {
        public ItemDescriptor Item { get; set; }
        public bool IncludeSubitems { get; set; }
        public bool PublishRelatedItems { get; set; }
        /// <summary>
        /// Lists default to empty rather than null and PublishMode to "smart", so an operation
        /// built without them still has usable values.
        /// </summary>
        public List<string> TargetDatabases { get; set; } = new List<string>();
        public List<string> Languages { get; set; } = new List<string>();
        public string PublishMode { get; set; } = "smart";
        public List<string> PublishedTargets { get; set; } = new List<string>();
        public List<string> PublishedLanguages { get; set; } = new List<string>();
    }
}
