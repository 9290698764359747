using System;
using System.Threading.Tasks;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Persistence;

/// <summary>
/// Both writes return the persisted message id, so callers can reference the stored message without
/// reloading it.
/// </summary>
public interface IMessagePersistenceService
{
    /// <summary>
    /// The returned Guid is the stored user message's id.
    /// </summary>
    Task<Guid> PersistUserMessageAsync(ChatMessage userMessage, Guid agentId);

    /// <summary>
    /// Persists a single assistant message and its tool calls immediately.
    /// Used for progressive persistence during agent loops.
    /// </summary>
    /// <returns>The ID of the persisted message</returns>
    Task<Guid> PersistSingleAssistantMessageAsync(
        Guid agentId,
        ChatMessage message,
        FunctionCallContext functionCallContext,
        string userId,
        string model,
        DateTime startTime,
        object costTracker,
        AiModel aiModel = null,
        Guid? preGeneratedMessageId = null);
}
