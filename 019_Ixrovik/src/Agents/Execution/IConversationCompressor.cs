/*
 * Declares compressing an agent's chat messages into one returned string through the supplied
 * client and model, and the call can be cancelled.
 */
using Ixrovik.Ai;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Agents.Execution;

public interface IConversationCompressor
{
    Task<string> CompressMessagesAsync(
        Guid agentId,
        List<ChatMessage> messagesToCompress,
        ChatGptApiClient client,
        AiModel model,
        CancellationToken cancellationToken = default);
}
