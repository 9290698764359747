using System;
using System.Linq;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Reviews
{
    /// <summary>
    /// Translates between the editor's field id and the key a content store names a field by in its
    /// comment threads: the name the item's content type declares the field under.
    /// </summary>
    public static class CommentFieldKeys
    {
        /// <summary>The key of the target's content field <paramref name="fieldId"/>; null when its type declares no such content field.</summary>
        public static string KeyOf(ContentRef target, Guid fieldId)
        {
            return ContractGuardReads.ContentFieldOfType(ContractRowReads.Stores, target, fieldId)?.Name;
        }

        /// <summary>
        /// The id of the field the entry's content type declares under <paramref name="fieldKey"/>,
        /// compared exactly as field keys are; null when the key names no field or the type cannot be read.
        /// </summary>
        public static Guid? FieldIdOf(ContentRef entry, string fieldKey)
        {
            if (entry == null || string.IsNullOrWhiteSpace(fieldKey)) return null;
            try
            {
                var type = ContractRowReads.Stores?.Resolve(entry.StoreId)?.Types?.DescribeTypeOf(entry);
                var field = type?.Fields?.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.Name, fieldKey, StringComparison.Ordinal));
                return field == null ? (Guid?)null : field.FieldId;
            }
            catch (Exception)
            {
                // An unreadable type answers like one that declares no such field.
                return null;
            }
        }
    }
}
