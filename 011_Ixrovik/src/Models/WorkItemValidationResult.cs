/*
 * Validation outcome for one item: the item descriptor plus one entry per validation result. Each
 * entry records the field name, an integer result code, and an optional message, validator, item
 * name, item id and field id.
 */
using Ixrovik.Operations;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class ValidationResult
    {
        public ItemDescriptor Item { get; set; }
        public List<SingleValidationResult> Results { get; set; }
    }

    [PreserveNames]
    public class SingleValidationResult
    {
        public string FieldName { get; set; }
        /// <summary>
        /// The outcome is an int code; this class defines no names for its values.
        /// </summary>
        public int Result { get; set; }
        public string? Message { get; set; }
        public string? Validator { get; set; }
        public string? ItemName { get; set; }
        public string? ItemId { get; set; }
        public string? FieldId { get; set; }
    }

}
