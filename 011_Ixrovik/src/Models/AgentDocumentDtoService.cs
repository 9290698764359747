/*
 * Defines the shapes used to list or fetch agent documents. DocumentDto carries every
 * AgentDocument field except the raw file bytes. The two response wrappers pair a success flag and
 * error text with either one document or a list.
 */
using System;

namespace Ixrovik.Models
{
    /// <summary>
    /// DTO for document listing (excludes FileContent to save bandwidth).
    /// </summary>
    [PreserveNames]
    public class DocumentDto
    {   
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string ContentType { get; set; }
        public string ExtractedText { get; set; }
        public string UploadedBy { get; set; }
        public DateTime UploadedDate { get; set; }
        public string Source { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Following AgentDocument, a null UpdatedDate with Revision 0 marks a document never
        /// changed after creation.
        /// </summary>
        public DateTime? UpdatedDate { get; set; }
        public int Revision { get; set; }
    }

    [PreserveNames]
    public class DocumentResponse
    {
        public bool Success { get; set; }
        public DocumentDto Document { get; set; }
        public string Error { get; set; }
    }

    [PreserveNames]
    public class DocumentListResponse
    {
        public bool Success { get; set; }
        public System.Collections.Generic.List<DocumentDto> Documents { get; set; }
        public string Error { get; set; }
    }
}
