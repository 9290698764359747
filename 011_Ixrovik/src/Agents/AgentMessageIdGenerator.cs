/*
 * Builds a repeatable Guid for an assistant message by MD5-hashing "{agentId}-msg-{index}" and
 * using the 16 hash bytes as the Guid, so equal inputs give equal ids.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ixrovik.Agents;

internal static class AgentMessageIdGenerator
{
    public static Guid GetAssistantMessageId(Guid agentId, int assistantMessageIndex)
    {
        return CreateDeterministicGuid($"{agentId}-msg-{assistantMessageIndex}");
    }

    private static Guid CreateDeterministicGuid(string seed)
    {
        using MD5 md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(seed ?? string.Empty));
        return new Guid(hash);
    }
}
