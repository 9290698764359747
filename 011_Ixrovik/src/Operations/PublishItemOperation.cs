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
        /// <summary>The items of a batch publish; null or empty publishes <see cref="Item"/> alone.</summary>
        public List<ItemDescriptor> Items { get; set; }
        /// <summary>What to do: publish, unpublish and the other publish verbs; blank reads as publish.</summary>
        public string Verb { get; set; }
        /// <summary>The revision the user saw when asking to publish; null when none was shown.</summary>
        public string ShownRevision { get; set; }
        public List<string> Warnings { get; set; }
        /// <summary>The revisions each publication moved, for the failure report and undo.</summary>
        public List<PublishedRevisionMove> PublicationMoves { get; set; }
        /// <summary>
        /// A client-supplied value, cleared by EditOperationIdentity.StripClientIdentity.
        /// </summary>
        public string ExecutionSubjectId { get; set; }
        /// <summary>The kind of the executing subject; cleared with its id.</summary>
        public string ExecutionSubjectKind { get; set; }
    }
}
