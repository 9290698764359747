using System;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Mixin for EditOperation root types whose JSON payload includes a
    /// fieldId (GUID) referencing a Sitecore template field.
    /// </summary>
    public interface IPromoteFieldId {
        /// <summary>
        /// Settable, so the fieldId read from the JSON payload can be assigned after construction.
        /// </summary>
        Guid FieldId { get; set; }
    }
}
