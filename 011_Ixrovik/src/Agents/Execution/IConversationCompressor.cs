using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik;
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution;

/// <summary>
/// Contract surface for the LLM-driven compression of a contiguous range of agent
/// chat history. The compressor sends a filtered copy of messages to a cheap model
/// with a fixed prompt, persists the resulting summary against the agent's id, and
/// returns the summary string for inline use.
/// </summary>
public interface IConversationCompressor
{
    /// <summary>
    /// Returns the summary, which is also persisted for the agent; store it together with its
    /// compression marker through UpdateAgentCompressionAsync, since a summary is valid only for
    /// one exact marker.
    /// </summary>
    Task<string> CompressMessagesAsync(Guid agentId, List<ChatMessage> messagesToCompress,
        ChatGptApiClient client, AiModel model, CancellationToken cancellationToken = default);
}
