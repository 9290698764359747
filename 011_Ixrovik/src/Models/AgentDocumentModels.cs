using System;
using Ixrovik.Ai;
using Ixrovik.Settings;

namespace Ixrovik.Models
{
    /// <summary>
    /// Represents a document uploaded to or produced for an agent.
    /// Documents provide additional context to agents during their reasoning.
    /// </summary>
    [PreserveNames]
    public class AgentDocument
    {
        /// <summary>Unique identifier for this document</summary>
        public Guid Id { get; set; }

        /// <summary>The agent this document is associated with</summary>
        public Guid AgentId { get; set; }

        /// <summary>Original filename</summary>
        public string FileName { get; set; }

        /// <summary>File size in bytes</summary>
        public long FileSize { get; set; }

        /// <summary>MIME content type (e.g., application/pdf, image/png)</summary>
        public string ContentType { get; set; }

        /// <summary>Raw file content stored as binary data</summary>
        public byte[] FileContent { get; set; }

        /// <summary>Extracted text content for text-based analysis (null if not yet extracted)</summary>
        public string ExtractedText { get; set; }

        /// <summary>Origin of the document: "upload" for user-uploaded files, "agent" for agent-produced content</summary>
        public string Source { get; set; } = AgentDocumentSources.Upload;

        /// <summary>User who uploaded the document</summary>
        public string UploadedBy { get; set; }

        /// <summary>When the document was uploaded</summary>
        public DateTime UploadedDate { get; set; }

        /// <summary>Optional title for the document</summary>
        public string Title { get; set; }

        /// <summary>When the document content was last updated; null if never updated after creation</summary>
        public DateTime? UpdatedDate { get; set; }

        /// <summary>Monotonic per-document revision; 0 means never updated after creation, increments on every update</summary>
        public int Revision { get; set; }
    }

    /// <summary>
    /// Request to upload a document to an agent.
    /// </summary>
    [PreserveNames]
    public class UploadDocumentRequest
    {
        /// <summary>
        /// The request carries no size, title, source or extracted text, so those document fields
        /// are not filled from it.
        /// </summary>
        public Guid AgentId { get; set; }
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
        public string ContentType { get; set; }
        public string UploadedBy { get; set; }
    }

    /// <summary>
    /// Response from document upload.
    /// </summary>
    [PreserveNames]
    public class UploadDocumentResponse
    {
        /// <summary>
        /// The error text is in ErrorMessage here, while the DTO responses name it Error.
        /// </summary>
        public bool Success { get; set; }
        public AgentDocument Document { get; set; }
        public string ErrorMessage { get; set; }
    }

}
