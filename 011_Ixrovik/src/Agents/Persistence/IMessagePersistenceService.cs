using Ixrovik.Ai;
using Ixrovik.Ai.Clients;
using Ixrovik.Services;
using System;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Persistence;

/// <summary>
/// Persists agent chat messages and streams each to the frontend; both methods return the stored
/// AgentMessage id.
/// </summary>
public interface IMessagePersistenceService
{
    /// <summary>
    /// Persists a single user message to the database, streams it to the frontend immediately, and submits chat analytics.
    /// Returns the persisted AgentMessage ID for use in debug metadata.
    /// </summary>
    Task<Guid> PersistUserMessageAsync(ChatMessage userMessage, Guid agentId);

    /// <summary>
    /// Persists a single assistant or tool-response message with metadata and streams it to the frontend.
    /// Returns the persisted AgentMessage ID for use in debug metadata.
    /// </summary>
    /// <param name="preGeneratedMessageId">
    /// Pre-generated UUID for the message. Must match the ID set in
    /// <see cref="ChatMessage.DatabaseId"/> and the stream payload by the caller so the
    /// assistant block can be finalized by ID when tool calls are recorded later.
    /// </param>
    Task<Guid> PersistSingleAssistantMessageAsync(
        Guid agentId,
        ChatMessage message,
        FunctionCallContext functionCallContext,
        string userId,
        string model,
        DateTime startTime,
        object costTracker,
        AiModel aiModel = null,
        Guid? preGeneratedMessageId = null,
        TokenCostBreakdown precomputedBreakdown = null);
}
