namespace Ixrovik.Services
{
    /// <summary>
    /// Simple block model for DOCX converter output
    /// </summary>
    public class DocxContentBlock
    {
        public DocxContentType Type { get; set; }
        /// <summary>
        /// Set for paragraph and list blocks.
        /// </summary>
        public string Html { get; set; }          // HTML string content
        /// <summary>
        /// Set only for spacing blocks; it counts consecutive blank paragraphs.
        /// </summary>
        public int Lines { get; set; }            // spacing in lines
        public string[][] Rows { get; set; }      // table rows: array of cells
    }
}
