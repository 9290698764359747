using System.Collections.Generic;
using System.Web;

namespace Ixrovik.Services
{
    /// <summary>
    /// Represents document content types for structured extraction
    /// </summary>
    public enum DocxContentType
    {
        /// <summary>
        /// No explicit values: Paragraph is 0 and the default for an unset field.
        /// </summary>
        Paragraph,
        List,
        Table,
        Spacing
    }
}
