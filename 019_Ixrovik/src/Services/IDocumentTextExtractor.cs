using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Services
{
    /// <summary>
    /// Service for extracting text content from various document formats
    /// </summary>
    public interface IDocumentTextExtractor
    {
        /// <summary>
        /// Extract text content from a document
        /// </summary>
        /// <param name="fileContent">Document content</param>
        /// <param name="contentType">MIME type of the document</param>
        /// <param name="fileName">Original filename (for fallback type detection)</param>
        /// <returns>Extracted text content</returns>
        Task<string> ExtractTextAsync(byte[] fileContent, string contentType, string fileName);

        /// <summary>
        /// Extract structured content preserving document hierarchy
        /// </summary>
        /// <param name="fileContent">Raw DOCX file content</param>
        /// <returns>List of content blocks with type and text</returns>
        List<DocxContentBlock> ExtractStructuredContentFromDocx(byte[] fileContent);
    }
}
