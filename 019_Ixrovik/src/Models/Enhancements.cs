using System;
using System.Linq;
using Newtonsoft.Json;

namespace Ixrovik.Models
{
    public class ItemDescriptor {
        public string Path { get; set; }
        public string ItemId { get; set; }        // Sitecore item GUID (from User.ClickedItems.ItemId)
        public string Database { get; set; }      // Sitecore database name (from User.ClickedItems.DB)
        public string Language { get; set; }      // Item language (from Form.ClickedItems.Language or User.ActiveLanguage)
        public string ItemVersion { get; set; }   // Item version (from Form.ClickedItems.ItemVersion or User.ActiveVersion)
        public string X { get; set; }
        public string Y { get; set; }
        public string Text { get; set; }
        public string CustomDropEvent { get; set; }
        public string SelectedText { get; set; }
        public string Html { get; set; }
        public string Url { get; set; }
        public string[] ItemAncestorsPaths { get; set; }
        public string[] ItemAncestorsDisplayNames { get; set; }
        public string FieldList { get; set; }
        public string Style { get; set; }
        public string OrderKey { get; set; }
    }
    
    public class Mediations
    {
        public string DocumentName { get; set; }
        public string[] SelectedMediation { get; set; }
        public string FootprintItem { get; set; }
    }
    
    public enum AgentStreamMessageType
    {
        ChatMessage,
        ToolCall,
        ToolApprovalRequest,
        StatusUpdate,
        TokenUpdate,
        HistoryCompacted,
        RawStreamEvent,
        Error
    }

    /// <summary>
    /// SignalR stream message for agent updates.
    ///
    /// <para><b>Which properties matter per Type?</b></para>
    /// <para>Only a subset of fields is meaningful for each message type.
    /// Unused fields are <c>null</c> and meant to be ignored by the client.</para>
    ///
    /// <list type="table">
    ///   <listheader>
    ///     <term>Type</term><description>Key properties</description>
    ///   </listheader>
    ///   <item>
    ///     <term><c>ChatMessage</c></term>
    ///     <description>
    ///       <c>Data</c> – <see cref="ChatMessage"/> (full message with <c>Text</c>, <c>IsAnswerFromModel</c>).<br/>
    ///       Optional: <c>MessageId</c>, <c>EndExecution</c>, <c>ShowTypingIndicator</c>, <c>ToolProgress</c>.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><c>ToolCall</c> / <c>ToolApprovalRequest</c></term>
    ///     <description>
    ///       <c>Data</c> – <see cref="ToolCall"/> (<c>Id</c>, <c>Function</c>, <c>Arguments</c>).<br/>
    ///       Optional: <c>MessageId</c>, <c>EndExecution</c>.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><c>StatusUpdate</c></term>
    ///     <description>
    ///       <c>Data</c> – <see cref="StatusUpdateData"/> (<c>State</c>: "starting", "thinking", "stopped", etc.).<br/>
    ///       The <c>ShowTypingIndicator</c> property is derived from <c>Data.State</c>.
    ///       Optional: <c>EndExecution</c>.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><c>TokenUpdate</c></term>
    ///     <description>
    ///       <c>Data</c> – <see cref="TokenUpdateData"/> (<c>InputTokens</c>, <c>OutputTokens</c>, <c>TotalTokens</c>, <c>MaxContextTokens</c>).
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><c>HistoryCompacted</c></term>
    ///     <description>
    ///       <c>Data</c> – <see cref="HistoryCompactedData"/>
    ///       (<c>EstimatedTokensBefore</c>, <c>EstimatedTokensAfter</c>).
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <term><c>Error</c></term>
    ///     <description>
    ///       <c>Data</c> – string (error message text).
    ///       Optional: <c>EndExecution</c>.
    ///     </description>
    ///   </item>
    /// </list>
    ///
    /// <para><b>Backward compatibility:</b> The overloaded constructors
    /// (<c>(Type, object)</c>, <c>(Type, StatusUpdateData)</c>, <c>(Type, TokenUpdateData)</c>)
    /// still work and set <c>RawData</c> instead of <c>Data</c>.
    /// New code should prefer the <c>Data</c> property with a parameterless constructor.</para>
    /// </summary>
    public class AgentStreamMessage
    {
        public Guid? ChatId { get; set; }

        public AgentStreamMessageType Type { get; set; }

        /// <summary>
        /// The typed payload. Set this or use the overloaded constructors.
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Backward-compatible payload field used by the overloaded constructors.
        /// If <c>Data</c> is null, the derived properties fall back to this field.
        /// </summary>
        public object RawData { get; set; }

        /// <summary>
        /// Resolved data payload: prefers <c>Data</c> when set, otherwise <c>RawData</c>.
        /// Prefer consuming this unified getter instead of branching on both fields.
        /// </summary>
        [JsonIgnore]
        public object ResolvedData => Data ?? RawData;
        public DateTime Timestamp { get; set; }
        public Guid? MessageId { get; set; }
        public bool? EndExecution { get; set; }

        public AgentStreamMessage()
        {
            Timestamp = DateTime.UtcNow;
        }

        [JsonIgnore]
        public bool? ShowTypingIndicator
        {
            get
            {
                if (Type == AgentStreamMessageType.StatusUpdate && ResolvedData is StatusUpdateData statusData)
                {
                    return statusData.State == "starting" || statusData.State == "thinking";
                }
                if (Type == AgentStreamMessageType.ChatMessage && ResolvedData is ChatMessage chatMessage && chatMessage.Client == "typing-indicator")
                {
                    return true;
                }
                return null;
            }
        }

        [JsonIgnore]
        public ToolProgressData ToolProgress
        {
            get
            {
                if (Type == AgentStreamMessageType.ChatMessage && ResolvedData is ChatMessage chatMessage)
                {
                    if (chatMessage.Client == "tool-progress" && chatMessage.CommandsMade != null && chatMessage.CommandsMade.Any())
                    {
                        var info = chatMessage.CommandsMade.First();
                        if (info.GetArgumentsAsObject() is ToolProgressData toolProgress)
                        {
                            toolProgress.ToolCallId = info.Id;
                            return toolProgress;
                        }
                    }
                }
                return null;
            }
        }

        public AgentStreamMessage(AgentStreamMessageType type, object data) : this()
        {
            Type = type;
            RawData = data;
        }

        public AgentStreamMessage(AgentStreamMessageType type, StatusUpdateData data) : this()
        {
            Type = type;
            RawData = data;
        }
        public AgentStreamMessage(AgentStreamMessageType type, TokenUpdateData data) : this()
        {
            Type = type;
            RawData = data;
        }
    }
    
    public class StatusUpdateData
    {
        public string State { get; set; }
        public string ModelName { get; set; }
        public string Error { get; set; }
        public DateTime? FailedAt { get; set; }
        public Guid? MessageId { get; set; }
        public string ToolCallId { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public string RejectedBy { get; set; }
        public DateTime? RejectedAt { get; set; }
        public string RejectionReason { get; set; }
    }

    public class ToolApprovalStatusData
    {
        public string State { get; set; }
        public Guid? MessageId { get; set; }
        public string ToolCallId { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public string RejectedBy { get; set; }
        public DateTime? RejectedAt { get; set; }
        public string RejectionReason { get; set; }
    }

    public class DefinitionCreatedData
    {
        public Guid DefinitionId { get; set; }
        public string DefinitionName { get; set; }
        public Guid ProjectId { get; set; }
    }

    public class SessionCreatedData
    {
        public Guid SessionId { get; set; }
        public string DefinitionName { get; set; }
        public string SessionName { get; set; }
    }

    public class SessionSwitchedData
    {
        public Guid SessionId { get; set; }
        public string DefinitionName { get; set; }
        public string SessionName { get; set; }
        public bool IsReview { get; set; }
    }

    public class TokenUpdateData
    {
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int TotalTokens { get; set; }
        public int MaxContextTokens { get; set; }
        public long? ElapsedTimeMs { get; set; }
        public double? TokensPerSecond { get; set; }
        public double? MaxTokensPerSecond { get; set; }
    }

    public class HistoryCompactedData
    {
        public int EstimatedTokensBefore { get; set; }
        public int EstimatedTokensAfter { get; set; }
    }
    
    public class AgentTimeoutConfig
    {
        public int RunningTimeoutMinutes { get; set; } = 5;
        public int QueuedTimeoutMinutes { get; set; } = 10;
        public int IdleTimeoutHours { get; set; } = 1;
    }

    public enum StreamingChangeKind
    {
        TextDelta,
        ThinkingDelta,
        Checkpoint
    }

    public interface IStreamingMessageChange
    {
        StreamingChangeKind Kind { get; }
        Guid MessageIdValue { get; }
    }

    public sealed record StreamingMessageDelta(Guid MessageId, string Text) : IStreamingMessageChange
    {
        public StreamingChangeKind Kind => StreamingChangeKind.TextDelta;
        public Guid MessageIdValue => MessageId;
    }

    public sealed record ThinkingMessageDelta(Guid MessageId, string Text) : IStreamingMessageChange
    {
        public StreamingChangeKind Kind => StreamingChangeKind.ThinkingDelta;
        public Guid MessageIdValue => MessageId;
    }

    public sealed record StreamingChatMessageCheckpoint(Guid MessageId, ChatMessage Message) : IStreamingMessageChange
    {
        public StreamingChangeKind Kind => StreamingChangeKind.Checkpoint;
        public Guid MessageIdValue => MessageId;
    }

    public class EstimatedRateLimits : RateLimitUsage
    {
        public bool IsLowered { get; set; }
        public DateTime? ComputedAtUtc { get; set; }
        public string SourceUrl { get; set; }
        public string SourceHost { get; set; }
        public string ProviderType { get; set; }
    }

    public class EstimatedBudgetUsage
    {
        public decimal TotalInputUsd7d { get; set; }
        public decimal TotalOutputUsd7d { get; set; }
        public decimal TotalUsd7d { get; set; }
    }

    public class AdminModelStatusInfo
    {
        public string AgentName { get; set; }
        public string ProfileName { get; set; }
        public string ModelId { get; set; }
        public string ProviderType { get; set; }
        public decimal InputPrice { get; set; }
        public decimal OutputPrice { get; set; }
        public bool IsLowered { get; set; }
    }
    
    public class AgentSessionDefinition
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public Guid? ScopeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? PromptTemplateId { get; set; }
        public string ModelId { get; set; }
        public string ProviderType { get; set; }
        public string AllowedToolsJson { get; set; }
        public string AvatarIcon { get; set; }
        public string AvatarImage { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }

    public class AgentSession
    {
        public Guid Id { get; set; }
        public Guid DefinitionId { get; set; }
        public Guid ChatId { get; set; }
        
        public string Name { get; set; }
        
        public bool IsReview { get; set; }
        public bool IsArchived { get; set; }
        
        public string CreatedBy { get; set; }
        public string LastActiveBy { get; set; }
        
        public DateTime CreatedAt { get; set; }
        public DateTime LastActiveAt { get; set; }
    }
}
