using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Models
{
    /// <summary>
    /// Request to save a conversation summary for a chat.
    /// </summary>
    public class SaveConversationSummaryRequest
    {
        public string ConversationId { get; set; }
        public string Summary { get; set; }
    }
    
    /// <summary>
    /// Request to save an AI mediation for a specific operation.
    /// </summary>
    public class SaveMediationRequest
    {
        public string ConversationId { get; set; }
        public string MediationType { get; set; }
        public string MediationValue { get; set; }
        public int Order { get; set; } = 0;
    }
    
    /// <summary>
    /// Request to load multiple mediations in a batch.
    /// </summary>
    public class BatchLoadMediationsRequest
    {
        public string[] ConversationIds { get; set; }
        public string MediationType { get; set; }
    }

    /// <summary>
    /// Request to ask a configured open RAG server.
    /// </summary>
    public class OpenRagAskRequest
    {
        public string ServerName { get; set; }
        public string Question { get; set; }
        public string Endpoint { get; set; }
    }

    /// <summary>
    /// Request to reset an agent's state to idle without calling external API.
    /// </summary>
    public class ResetAgentStateRequest
    {
        public Guid AgentId { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Request to delete operations associated with a knowledge base.
    /// </summary>
    public class DeleteKnowledgeBaseOpsRequest
    {
        public Guid AgentId { get; set; }
        public string KnowledgeBaseUrl { get; set; }
        public bool PreserveSkilledState { get; set; } = true;
    }

    public class AgentConversationCompactArgs
    {
        public int MaxMessagesToKeep { get; set; } = 40;

        public List<int> ChecksToRun { get; set; } = new List<int> { 0, 1, 2, 3 };

        public Func<CancellationToken, List<ChatMessage>, Task<List<ChatMessage>>, Task<bool>> CompactBeforeMessageSend { get; set; }

        public Func<CancellationToken, Task> ResetChatIfMessagesWontBeSentToAI { get; set; }

        public Func<CancellationToken, Task> RestoreChatIfNeeded { get; set; }

        public Func<CancellationToken, Task> OnCompactionFinished { get; set; }
    }
}
