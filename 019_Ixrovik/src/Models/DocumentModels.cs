/*
 * Models for agent documents. AgentDocument carries the raw bytes in FileContent alongside
 * extracted text and upload metadata, and UploadDocumentRequest supplies the bytes to store.
 * DocumentDto repeats AgentDocument's fields minus FileContent, so DocumentResponse and
 * DocumentListResponse return metadata and text without the file body.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class AgentDocument
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// The only property holding the file body; FileSize is a separate long and is not computed
        /// from this array.
        /// </summary>
        public byte[] FileContent { get; set; }
        public string ExtractedText { get; set; }
        public string UploadedBy { get; set; }
        public DateTime UploadedDate { get; set; }
    }

    [PreserveNames]
    public class UploadDocumentRequest
    {
        public Guid AgentId { get; set; }
        public string FileName { get; set; }
        public byte[] FileContent { get; set; }
        public string ContentType { get; set; }
        public string UploadedBy { get; set; }
    }

    [PreserveNames]
    public class UploadDocumentResponse
    {
        public bool Success { get; set; }
        public AgentDocument Document { get; set; }
        /// <summary>
        /// Error text is named ErrorMessage here but Error in DocumentResponse and
        /// DocumentListResponse, so clients read a differently named property per response type.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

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
        public List<DocumentDto> Documents { get; set; }
        public string Error { get; set; }
    }
}
