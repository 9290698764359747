using Ixrovik.Models;

namespace Ixrovik.Services;

/// <summary>
/// Repository interface for accessing agent documents.
/// </summary>
public interface IAgentDocumentRepository
{
    /// <summary>
    /// Records a single uploaded document for an agent.
    /// </summary>
    /// <param name="document">The document metadata and content.</param>
    /// <returns>The document with its ID set.</returns>
    Task<AgentDocument> AddDocumentAsync(AgentDocument document);

    /// <summary>
    /// Gets all documents associated with an agent.
    /// </summary>
    Task<List<AgentDocument>> GetDocumentsForAgentAsync(Guid agentId);

    /// <summary>
    /// Gets document metadata without content for an agent (more efficient for listing).
    /// </summary>
    Task<List<AgentDocument>> GetDocumentMetadataForAgentAsync(Guid agentId);

    /// <summary>
    /// Checks whether the agent has any persisted documents.
    /// </summary>
    Task<bool> HasDocumentsForAgentAsync(Guid agentId);

    /// <summary>
    /// Gets a single document by its identifier.
    /// </summary>
    Task<AgentDocument> GetDocumentByIdAsync(Guid documentId);

    /// <summary>
    /// Gets a single document's metadata by its identifier without content.
    /// </summary>
    AgentDocument GetDocumentMetadataById(Guid documentId);

    /// <summary>
    /// Deletes an agent document by its identifier.
    /// </summary>
    Task<bool> DeleteDocumentAsync(Guid documentId);

    /// <summary>
    /// Gets the total size of all documents for an agent in bytes.
    /// </summary>
    Task<long> GetTotalSizeForAgentAsync(Guid agentId);

    /// <summary>
    /// Records an agent-written document, capping the agent's combined agent-written bytes.
    /// </summary>
    /// <param name="document">The document metadata and content.</param>
    /// <param name="maxAgentWrittenBytes">Maximum combined bytes of agent-written documents.</param>
    /// <returns>The document with its ID set.</returns>
    Task<AgentDocument> AddWrittenDocumentAsync(AgentDocument document, long maxAgentWrittenBytes);

    /// <summary>
    /// Replaces an agent document's content in place.
    /// </summary>
    /// <param name="documentId">The document to replace.</param>
    /// <param name="change">Maps the incumbent document and its sibling bytes to the new content or a refusal.</param>
    /// <returns>The updated document.</returns>
    Task<AgentDocument> UpdateDocumentContentAsync(Guid documentId, Func<AgentDocument, long, AgentDocumentContentChange> change);
}
