/*
 * Holds one proposed change to a single field of an item, tied to a specific language and version
 * of a main item. It carries the old and new values, the author, status and timestamps, and
 * several of these are filled in server-side before the edit is stored.
 */
using System;
namespace Ixrovik.SuggestedEdits
{
    public class SuggestedEdit
    {
        public Guid Id { get; set; }
        public Guid MainItemId { get; set; }
        public string MainItemLanguage { get; set; }
        public int MainItemVersion { get; set; }
        public string MainItemName { get; set; }
        public string Type { get; set; }

        public Guid ItemId { get; set; }
        public string ItemName { get; set; }

        /// <summary>
        /// Add reads OldValue from this field on ItemId and overwrites whatever the client posted.
        /// </summary>
        public Guid FieldId { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string Author { get; set; }
        public string AuthorDisplayName { get; set; }
        public DateTime Created { get; set; }
        public string Status { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime Updated { get; set; }
        public string Comments { get; set; }
    }
}
