using Ixrovik.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Services
{
    /// <summary>
    /// Repository interface for managing agent documents (knowledge base files)
    /// </summary>
    public interface IAgentDocumentRepository
    {
        /// <summary>
        /// Add a new document to an agent's knowledge base
        /// </summary>
        /// <param name="document">Document to add</param>
        /// <returns>Added document with generated ID</returns>
        Task<AgentDocument> AddDocumentAsync(AgentDocument document);

        /// <summary>
        /// Get all documents for an agent
        /// </summary>
        /// <param name="agentId">Agent ID</param>
        /// <returns>List of documents without base64 content for efficient listing</returns>
        Task<List<AgentDocument>> GetDocumentsForAgentAsync(Guid agentId);

        /// <summary>
        /// Check if an agent has any documents
        /// </summary>
        /// <param name="agentId">Agent ID</param>
        /// <returns>True if agent has documents</returns>
        Task<bool> HasDocumentsForAgentAsync(Guid agentId);

        /// <summary>
        /// Get a document by ID with complete content
        /// </summary>
        /// <param name="documentId">Document ID</param>
        /// <returns>Document with base64 content</returns>
        Task<AgentDocument> GetDocumentByIdAsync(Guid documentId);

        /// <summary>
        /// Delete a document by ID
        /// </summary>
        /// <param name="documentId">Document ID</param>
        /// <returns>True if deleted successfully</returns>
        Task<bool> DeleteDocumentAsync(Guid documentId);

        /// <summary>
        /// Get total size of all documents for an agent (in bytes)
        /// </summary>
        /// <param name="agentId">Agent ID</param>
        /// <returns>Total size in bytes</returns>
        Task<long> GetTotalSizeForAgentAsync(Guid agentId);
    }
}
