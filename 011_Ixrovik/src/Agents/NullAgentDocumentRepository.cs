using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Models;
using Ixrovik.Services;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Fallback used when no SQL connection string is configured: there are no
    /// agent documents without the vault's tables.
    /// </summary>
    public class NullAgentDocumentRepository : IAgentDocumentRepository
    {
        /// <summary>
        /// Writes throw with this message, while reads return empty results, so a listing works
        /// without SQL but recording a document fails loudly.
        /// </summary>
        const string NoSqlMessage = "Agent documents require a SQL-backed Ixrovik database; " +
                                    "this instance runs without a SQL connection string.";

        /// <summary>Grows only with a SQL vault; without one there is nothing to add.</summary>
        public Task<AgentDocument> AddDocumentAsync(AgentDocument document) =>
            throw new NotSupportedException(NoSqlMessage);

        /// <summary>Without a SQL vault there are no agent documents; the list is empty.</summary>
        public Task<List<AgentDocument>> GetDocumentsForAgentAsync(Guid agentId) =>
            Task.FromResult(new List<AgentDocument>());

        /// <summary>Without a SQL vault there are no agent documents; the list is empty.</summary>
        public Task<List<AgentDocument>> GetDocumentMetadataForAgentAsync(Guid agentId) =>
            Task.FromResult(new List<AgentDocument>());

        /// <summary>Without a SQL vault there are no agent documents.</summary>
        public Task<bool> HasDocumentsForAgentAsync(Guid agentId) => Task.FromResult(false);

        /// <summary>Without a SQL vault the document could not be found; there is none.</summary>
        public Task<AgentDocument> GetDocumentByIdAsync(Guid documentId) =>
            Task.FromResult<AgentDocument>(null);

        /// <summary>Without a SQL vault the document could not be found; there is none.</summary>
        public AgentDocument GetDocumentMetadataById(Guid documentId) => null;

        /// <summary>Without a SQL vault there is nothing to delete.</summary>
        public Task<bool> DeleteDocumentAsync(Guid documentId) => Task.FromResult(false);

        /// <summary>Without a SQL vault there is nothing to measure.</summary>
        public Task<long> GetTotalSizeForAgentAsync(Guid agentId) => Task.FromResult(0L);

        /// <summary>Without a SQL vault there is nothing to write.</summary>
        public Task<AgentDocument> AddWrittenDocumentAsync(
            AgentDocument document,
            long maxAgentWrittenBytes) =>
            throw new NotSupportedException(NoSqlMessage);

        /// <summary>Without a SQL vault there is no document to change.</summary>
        public Task<AgentDocument> UpdateDocumentContentAsync(
            Guid documentId,
            Func<AgentDocument, long, AgentDocumentContentChange> change) =>
            throw new NotSupportedException(NoSqlMessage);
    }
}
