namespace Ixrovik.Models
{
    using Ixrovik.Core.Attributes;

    /// <summary>
    /// Represents the result of a PDF text extraction.
    /// </summary>
    [PreserveNames]
    public class PdfDocumentResultDto
    {
        /// <summary>
        /// Gets or sets the item ID.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Gets or sets the item name.
        /// </summary>
        public string ItemName { get; set; }

        /// <summary>
        /// Gets or sets the item path.
        /// </summary>
        public string ItemPath { get; set; }

        /// <summary>
        /// Gets or sets the file extension (e.g. ".pdf").
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Gets or sets the human-readable file size.
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// Gets or sets the number of characters extracted.
        /// </summary>
        public int TextLength { get; set; }

        /// <summary>
        /// Gets or sets the extracted text content.
        /// </summary>
        public string Text { get; set; }
    }
}
