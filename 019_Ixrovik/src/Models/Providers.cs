using System;
using System.Threading;

namespace Ixrovik.Models
{
    public enum AgentRunLockMode
    {
        ExecutionLock,
        LockFree
    }

    public class ProviderStreamingResult
    {
        /// <summary>
        /// True when the provider continued the turn internally to consume tool outputs.
        /// </summary>
        public bool WasInternalToolContinuation { get; set; }
    }

    /// <summary>
    /// Context for tracking agent selection state across async/await boundaries.
    /// </summary>
    public class AgentSelectionContext
    {
        public bool ShouldSelect { get; set; }
        public string ProjectId { get; set; }
        public string AgentId { get; set; }
        public string SessionId { get; set; }
        public bool AlreadySet { get; set; }
    }

    /// <summary>
    /// Context for editing capabilities including authentication and language settings.
    /// Groups related HTTP context and user information together.
    /// </summary>
    public class EditingContext
    {
        /// <summary>
        /// User session cookie containing authentication information.
        /// </summary>
        public string SessionCookie { get; set; }
        
        /// <summary>
        /// Current user's name for identification and personalization.
        /// </summary>
        public string UserName { get; set; }
        
        /// <summary>
        /// Language code for content generation (e.g., "en-US", "es-ES").
        /// </summary>
        public string Lang { get; set; }
        
        /// <summary>
        /// Original host request URL for reconstructing full request context when needed.
        /// Note: Does not include fragment portion (after #).
        /// </summary>
        public string HostRequestUrl { get; set; }
        
        /// <summary>
        /// Creates a new EditingContext with the specified values.
        /// </summary>
        /// <param name="sessionCookie">User session cookie</param>
        /// <param name="userName">User name</param>
        /// <param name="lang">Language code</param>
        /// <param name="hostRequestUrl">Host request URL</param>
        public EditingContext(string sessionCookie = null, string userName = null, string lang = null, string hostRequestUrl = null)
        {
            SessionCookie = sessionCookie;
            UserName = userName;
            Lang = lang;
            HostRequestUrl = hostRequestUrl;
        }
    }
    
    /// <summary>
    /// Real-time streaming event for AI updates to SignalR clients.
    /// </summary>
    public class AiStreamingEvent
    {
        /// <summary>
        /// Type of streaming event (Thinking, Failed, etc.).
        /// </summary>
        public AiStreamingEventType Type { get; set; }
        
        /// <summary>
        /// Event-specific data payload.
        /// </summary>
        public object Data { get; set; }
        
        /// <summary>
        /// Unique identifier for the conversation.
        /// </summary>
        public string ConversationId { get; set; }
        
        /// <summary>
        /// Timestamp when the event was created.
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        public AiStreamingEvent()
        {
            Timestamp = DateTime.UtcNow;
        }
        
        public AiStreamingEvent(AiStreamingEventType type, object data) : this()
        {
            Type = type;
            Data = data;
        }
    }
    
    /// <summary>
    /// Types of real-time streaming events for AI updates.
    /// </summary>
    public enum AiStreamingEventType
    {
        /// <summary>
        /// AI is currently processing the request.
        /// </summary>
        Thinking,
        
        /// <summary>
        /// AI processing failed with error.
        /// </summary>
        Failed,
        
        /// <summary>
        /// New message is being created in the chat.
        /// </summary>
        CreatingNewMessage,
        
        /// <summary>
        /// Message creation finished.
        /// </summary>
        FinishingNewMessage,

        ToolCall,
        ToolApprovalRequest,
        StatusUpdate
    }
    
    public class AgentRunState : IDisposable
    {
        public Guid AgentId { get; init; }
        /// <summary>
        /// Per-agent lock that serializes in-memory state mutations across the HTTP message
        /// path and the Hangfire resume path. Does NOT cover the AI API call.
        /// </summary>
        public SemaphoreSlim StateLock { get; init; } = new(1, 1);
        /// <summary>
        /// Execution lock for running provider streaming when this run is not lock-free.
        /// </summary>
        public SemaphoreSlim? ProviderExecutionLock { get; init; }
        public bool IsLockFree { get; init; }
        /// <summary>
        /// Cooperative cancellation token source. Cancelled by <c>StopAgentAsync</c>
        /// or by the execution-timeout watchdog. The streaming provider loop checks
        /// this token between chunks to abort in-flight AI calls.
        /// </summary>
        public CancellationTokenSource CancellationSource { get; init; } = new();
        /// <summary>
        /// This is the <c>ExecutionState</c> inside this <see cref="AgentRunState"/>.
        /// </summary>
        /// <remarks>This is not mean to be used by anything other than the pre-flight-check-cache.</remarks>
        public AgentExecutionState PreCacheExecutionState { get; set; } = AgentExecutionState.Queued;

        public void Dispose()
        {
            try { CancellationSource.Dispose(); } catch { }
            try { StateLock.Dispose(); } catch { }
            if (ProviderExecutionLock != null)
            {
                try { ProviderExecutionLock.Dispose(); } catch { }
            }
        }

        public static AgentRunState CreateDisposed(Guid agentId)
        {
            AgentRunState runState = new AgentRunState
            {
                AgentId = agentId,
                IsLockFree = false,
                ProviderExecutionLock = new SemaphoreSlim(1, 1)
            };
            runState.CancellationSource.Cancel();
            runState.Dispose();
            return runState;
        }
    }
    
}
