namespace Ixrovik.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json;

    /// <summary>
    /// Represents a skill assigned to an agent
    /// </summary>
    [Serializable]
    public class AgentAssignedSkill
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public Guid SkillId { get; set; }
        public string AssignedBy { get; set; }
        public string Reason { get; set; }
        public DateTime AssignedDate { get; set; }
    }

    /// <summary>
    /// A member of an agent's visibility list — either a user or a role.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentVisibilityMember
    {
        /// <summary>
        /// Unique identifier for the visibility member record.
        /// </summary>
        public Guid MemberId { get; set; }

        /// <summary>
        /// The agent this visibility entry belongs to.
        /// </summary>
        public Guid AgentId { get; set; }

        /// <summary>
        /// Whether the principal is a user or a role.
        /// </summary>
        public AgentMemberPrincipalType PrincipalType { get; set; }

        /// <summary>
        /// Sitecore username (when PrincipalType is User) or Sitecore role name (when PrincipalType is Role).
        /// </summary>
        public string PrincipalIdentifier { get; set; }

        /// <summary>
        /// Access level granted to the principal.
        /// </summary>
        public AgentAccessLevel AccessLevel { get; set; }

        /// <summary>
        /// The user who added this visibility entry.
        /// </summary>
        public string AddedBy { get; set; }

        /// <summary>
        /// Timestamp when this visibility entry was created.
        /// </summary>
        public DateTime AddedAt { get; set; }
    }

    /// <summary>
    /// Main agent conversation entity - equivalent to an AI conversation
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class Agent
    {
        /// <summary>
        /// Used to write AgentContext with camelCase member names, null members omitted and
        /// DateTime values converted to UTC.
        /// </summary>
        internal static readonly JsonSerializerSettings CamelCaseSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        /// <summary>
        /// Holds the parsed form of AgentContext; only the string form is serialized.
        /// </summary>
        [JsonIgnore]
        private AgentContextData _context;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid SessionId { get; set; }

        /// <summary>
        /// The user who owns this agent session
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// The display text shown for the user on the agents list.
        /// </summary>
        public string UserDisplayName { get; set; }

        /// <summary>
        /// Whether this agent is shared with other users.
        /// </summary>
        [JsonProperty("isShared")]
        public bool IsShared { get; set; }

        /// <summary>
        /// The display name of the agent owner.
        /// </summary>
        [JsonProperty("ownerName")]
        public string OwnerName { get; set; }

        /// <summary>
        /// Visibility mode for this agent.
        /// JSON property "visibilityMode" remains a string for frontend compatibility.
        /// </summary>
        [JsonIgnore]
        public AgentVisibilityMode? VisibilityModeValue { get; set; }

        [JsonProperty("visibilityMode")]
        public string VisibilityMode
        {
            // Serialized as the enum member name, or null when no mode is set.
            get => VisibilityModeValue?.ToString();
            set
            {
                // A blank string clears the mode. A name that fails to parse leaves the previous
                // value unchanged. Parsing ignores case and also accepts numeric strings,
                // including numbers no enum member has.
                if (string.IsNullOrWhiteSpace(value))
                {
                    VisibilityModeValue = null;
                }
                else if (Enum.TryParse<AgentVisibilityMode>(value, true, out var parsed))
                {
                    VisibilityModeValue = parsed;
                }
            }
        }

        /// <summary>
        /// Current user's effective access level on this agent.
        /// </summary>
        [JsonIgnore]
        public AgentAccessLevel EffectiveAccessLevelValue { get; set; }

        /// <summary>
        /// Getter-only, so it is written to JSON but never read back; deserializing leaves
        /// EffectiveAccessLevelValue at its default. The same holds for canManage, which relies on
        /// the enum's numeric order: every level declared at or above Manage passes.
        /// </summary>
        [JsonProperty("effectiveAccessLevel")]
        public string EffectiveAccessLevel => EffectiveAccessLevelValue.ToString();

        /// <summary>
        /// Whether the current user can manage this agent (Manage level or higher).
        /// </summary>
        [JsonProperty("canManage")]
        public bool CanManage => EffectiveAccessLevelValue >= AgentAccessLevel.Manage;

        public Guid? ProfileId { get; set; }
        public string ProfileName { get; set; }
        public Guid? OriginalProfileId { get; set; }
        public string Model { get; set; }
        public string Mode { get; set; }

        [JsonIgnore]
        public AgentChatStatus Status { get; set; }

        /// <summary>
        /// Status itself is not serialized and clients see only the mapped name. Because this
        /// property is getter-only, reading JSON back leaves Status at its default.
        /// </summary>
        [JsonProperty("status")]
        public string StatusName => AgentStatusContract.ToClientStatus(Status);

        public DateTime? NextRunAt { get; set; }
        public string StatusMessage { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
        public DateTime? LastMessageDate { get; set; }

        /// <summary>
        /// These counters are int. In an unchecked context, a sum past int.MaxValue (2,147,483,647)
        /// wraps to a negative number.
        /// </summary>
        public int TotalTokensUsed { get; set; }
        public int TotalInputTokens { get; set; }
        public int TotalOutputTokens { get; set; }
        public int TotalCachedInputTokens { get; set; }
        public int TotalCacheWriteTokens { get; set; }
        public decimal TotalInputTokenCost { get; set; }
        public decimal TotalOutputTokenCost { get; set; }
        public decimal TotalCachedInputTokenCost { get; set; }
        public decimal TotalCacheWriteTokenCost { get; set; }
        public decimal TotalImageCost { get; set; }
        public decimal TotalCost { get; set; }

        public int TriggerSubscriptionCount { get; set; }
        public int MessageCount { get; set; }

        /// <summary>
        /// Token count of the conversation context last sent to the AI model.
        /// </summary>
        [JsonProperty("contextUsedTokens")]
        public int? ContextUsedTokens { get; set; }

        /// <summary>
        /// The model's maximum context window size in tokens.
        /// </summary>
        [JsonProperty("contextWindowTokens")]
        public int? ContextWindowTokens { get; set; }

        public int? CompressionMarkerIndex { get; set; }
        public string CompressedSummary { get; set; }
        public Guid? ParentAgentId { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid? TaskId { get; set; }
        public decimal? CostLimit { get; set; }
        /// <summary>
        /// "USD" stays in place unless a value is assigned or present in the JSON.
        /// </summary>
        public string Currency { get; set; } = "USD";

        /// <summary>
        /// Number of recent messages to mark with cache_control for prompt caching.
        /// -1 = use system default (no cache markers)
        /// 0 = disable caching
        /// 1+ = mark last N messages
        /// </summary>
        public int CacheMarkerMessageIndex { get; set; } = -1;

        /// <summary>
        /// JSON blob containing AgentContextData - the structured context for UI-operation tools.
        /// </summary>
        public string AgentContext { get; set; }

        /// <summary>
        /// Starts as an empty list. Newtonsoft adds parsed entries to this existing list, and an
        /// explicit null in the JSON sets it to null.
        /// </summary>
        [JsonProperty("assignedSkillIds")]
        public List<Guid> AssignedSkillIds { get; set; } = new List<Guid>();

        /// <summary>
        /// Gets or sets the structured context for UI-operation tools.
        /// </summary>
        [JsonIgnore]
        public AgentContextData Context
        {
            // Parsed once and cached. Assigning AgentContext afterwards does not refresh this
            // value. Changes made to the returned object reach AgentContext only when the object
            // is passed back through the setter.
            get
            {
                if (this._context == null)
                {
                    // Reading uses default settings. This still matches the camelCase names the
                    // setter writes, because Newtonsoft falls back to case-insensitive property
                    // matching.
                    this._context = string.IsNullOrEmpty(this.AgentContext)
                        ? new AgentContextData()
                        : JsonConvert.DeserializeObject<AgentContextData>(this.AgentContext);
                }

                return this._context;
            }
            // The setter keeps the instance it is given and replaces that instance's
            // AdditionalData, so the caller's object changes too. The new dictionary uses the
            // default key comparer.
            set
            {
                // Drop entries with empty keys before serializing the context.
                this._context = value ?? new AgentContextData();

                if (this._context.AdditionalData != null && this._context.AdditionalData.Any())
                {
                    var normalized = this._context.AdditionalData
                        .Where(kvp => !string.IsNullOrEmpty(kvp.Key))
                        .ToDictionary(
                            kvp => kvp.Key,
                            kvp => kvp.Value);
                    this._context.AdditionalData = normalized;
                }

                // AdditionalData is a JsonExtensionData dictionary, so its entries are written as
                // top-level properties beside the named ones. Null members are left out and
                // DateTime values are written as UTC.
                this.AgentContext = JsonConvert.SerializeObject(this._context, CamelCaseSettings);
            }
        }

        /// <summary>
        /// Starts empty and fills the same way as AssignedSkillIds. A message whose Agent points
        /// back at this agent forms a loop, and Newtonsoft's default loop handling throws when
        /// serializing it.
        /// </summary>
        public List<AgentChatMessage> Messages { get; set; } = new List<AgentChatMessage>();
    }

    /// <summary>
    /// Individual message within an agent conversation
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentChatMessage
    {
        public Guid Id { get; set; }

        // Foreign key to conversation
        public Guid AgentId { get; set; }

        // Ordering within conversation
        public int MessageIndex { get; set; }

        // Message type: user, assistant, system, tool
        public string Role { get; set; }

        // Text content of the message
        public string Content { get; set; }

        // For tool messages - which tool was called
        public string Name { get; set; }

        // For tool responses - correlates with tool call
        public string ToolCallId { get; set; }

        // For tool calls made by assistant
        [JsonProperty("toolCalls")]
        public List<AgentToolCall> ToolCalls { get; set; }

        // Message type for UI rendering
        public string MessageType { get; set; }

        // Tracks if response completed fully (even without visible content)
        public bool IsCompleted { get; set; }

        // Token usage for this specific message
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public int CachedInputTokens { get; set; }
        public int CacheWriteTokens { get; set; }

        // Cost usage for this specific message
        public decimal InputTokenCost { get; set; }
        public decimal OutputTokenCost { get; set; }
        public decimal CachedInputTokenCost { get; set; }
        public decimal CacheWriteTokenCost { get; set; }
        public decimal TotalCost { get; set; }
        public string Currency { get; set; } = "USD";

        // Time taken to process this specific message (in milliseconds)
        public int? ResponseTimeMs { get; set; }

        // Timestamp
        public DateTime CreatedDate { get; set; }

        // JSON array of file edit operations
        public string EditOperations { get; set; }

        // Comma-separated list of long-running task IDs
        public string LongRunningTaskIds { get; set; }

        // Metadata
        public string Metadata { get; set; }

        // Reasoning text
        public string Reasoning { get; set; }

        // Reasoning details
        public string ReasoningDetails { get; set; }

        // Navigation property
        public Agent Agent { get; set; }
    }

    /// <summary>
    /// Tool call function details
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentToolCall
    {
        // Unique ID for this tool call (for DB tracking)
        [JsonProperty("id")]
        public Guid Id { get; set; }

        // Foreign key to the message that contains this tool call
        [JsonProperty("messageId")]
        public Guid MessageId { get; set; }

        // Original tool call ID from AI service (for correlation)
        [JsonProperty("toolCallId")]
        public string ToolCallId { get; set; }

        // Function/tool name to call
        [JsonProperty("functionName")]
        public string FunctionName { get; set; }

        // Function parameters as JSON string
        [JsonProperty("functionArguments")]
        public string FunctionArguments { get; set; }

        // Function result (populated after execution)
        [JsonProperty("functionResult")]
        public string FunctionResult { get; set; }

        // Rich JSON-encoded structured tool result separate from the FunctionResult for LLM context
        [JsonProperty("functionResultRichContent")]
        public string FunctionResultRichContent { get; set; }

        // Function error (if execution failed)
        [JsonProperty("functionError")]
        public string FunctionError { get; set; }

        // Thought signature returned by the model
        [JsonProperty("thoughtSignature")]
        public string ThoughtSignature { get; set; }

        // Flag indicating if this tool call has been completed
        [JsonProperty("isCompleted")]
        public bool IsCompleted { get; set; }

        // Time taken to process this specific tool call (in milliseconds)
        [JsonProperty("responseTimeMs")]
        public int? ResponseTimeMs { get; set; }

        // Timestamp when this tool call was created
        [JsonProperty("createdDate")]
        public DateTime CreatedDate { get; set; }

        // Flag indicating if this tool call has been pruned
        [JsonProperty("isPruned")]
        public bool? IsPruned { get; set; }

        /// <summary>
        /// Timestamp of when the pruning occurred
        /// </summary>
        [JsonProperty("prunedAt")]
        public DateTime? PrunedAt { get; set; }

        /// <summary>
        /// User who approved this tool call.
        /// </summary>
        [JsonProperty("approvalBy")]
        public string ApprovalBy { get; set; }

        /// <summary>
        /// Timestamp of approval.
        /// </summary>
        [JsonProperty("approvalAt")]
        public DateTime? ApprovalAt { get; set; }

        // Set when the function result requires approval
        [JsonIgnore]
        public bool? RequiresApproval { get; set; }

        // Set when the function result requires approval
        [JsonIgnore]
        public string ApprovalSummary { get; set; }

        // Set when the function result requires approval
        [JsonIgnore]
        public string ApprovalRiskLevel { get; set; }

        // Set when the function result requires approval
        [JsonIgnore]
        public Ixrovik.Ai.AllowableScope ApprovalAllowableScope { get; set; }

        // Sent to the client to describe a pending approval
        [JsonProperty("requiresApproval")]
        public Ixrovik.Ai.ApprovalInfo RequiresApprovalInfo
        {
            get
            {
                // Built only when RequiresApproval is true and a summary is present; otherwise
                // null. The four source properties are not serialized, and this getter-only
                // property is not read back, so approval state does not survive a JSON round trip.
                if (this.RequiresApproval == true && !string.IsNullOrEmpty(this.ApprovalSummary))
                {
                    return new Ixrovik.Ai.ApprovalInfo
                    {
                        Summary = this.ApprovalSummary,
                        RiskLevel = this.ApprovalRiskLevel,
                        AllowableScope = this.ApprovalAllowableScope,
                    };
                }

                return null;
            }
        }

        // Navigation property
        public AgentChatMessage Message { get; set; }
    }

    /// <summary>
    /// Persistence for rich tool-call output, separate from AgentToolCall.FunctionResult.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentToolCallRichContent
    {
        public Guid Id { get; set; }

        /// <summary>
        /// FK to AgentToolCall.Id (this row's parent).
        /// </summary>
        public Guid MessageId { get; set; }

        /// <summary>
        /// The original tool call ID from the AI service (not the AgentToolCall.Id).
        /// </summary>
        public string ToolCallId { get; set; }

        /// <summary>
        /// The rich-content JSON as emitted by the tool.
        /// </summary>
        public string ContentJson { get; set; }

        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// Structured context data for AI agents to understand what's happening in the Sitecore UI.
    /// This is separate from the user prompt and provides machine-readable context.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentContextData
    {
        // Text currently selected in the rich text editor
        public string SelectedText { get; set; }

        // All content tree entries currently highlighted or touched
        public List<AgentItemDescriptor> Items { get; set; }

        // Content item currently selected or being viewed
        public string CurrentItemId { get; set; }

        // Layout components currently in context
        public List<ComponentContext> Components { get; set; }

        // Field that is currently focused or being edited
        public AgentFieldContext Field { get; set; }

        // Comment context — set when opening a chat thread on a comment and cleared on thread close
        public CommentContext Comment { get; set; }

        // Workspace describing the current layout for the user
        public string ActiveWorkspace { get; set; }

        // Whether a page is loaded in the active workspace
        public bool? HasPageLoaded { get; set; }

        // Additional context info in the form of key value pairs
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData { get; set; }

        // Summary of child agents spawned by this agent
        public List<ChildAgentInfo> ChildAgents { get; set; }
    }

    /// <summary>
    /// Context about a specific placeholder or rendering element in the layout.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class ComponentContext
    {
        // Unique identifier for the component in the layout
        public string ComponentId { get; set; }

        // Page item that holds the component
        public Ixrovik.Operations.ItemDescriptor PageItem { get; set; }

        // Track whether the component was created by the agent
        public bool CreatedByAgent { get; set; }

        // Name of the component (e.g., "Hero Banner", "Sidebar Widget")
        public string ComponentName { get; set; }

        // Type (e.g., Placeholder, Hero Component, Sidebar Component)
        public string ComponentType { get; set; } 

        // Reference to the rendering item
        public string RenderingItemId { get; set; }
    }

    /// <summary>
    /// Context about a specific field being edited.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentFieldContext
    {
        public string FieldId { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public Ixrovik.Operations.ItemDescriptor Item { get; set; }
    }

    /// <summary>
    /// Context about a comment the user is viewing or interacting with in the editor.
    /// Set when opening a comment chat thread, cleared when the thread is closed.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class CommentContext
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string FieldName { get; set; }
        public string ItemName { get; set; }
        public string Author { get; set; }
        public string SelectedText { get; set; }
        public int? RangeStart { get; set; }
        public int? RangeEnd { get; set; }
    }

    /// <summary>
    /// Lightweight descriptor of a child agent spawned by a delegation.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class ChildAgentInfo
    {
        /// <summary>
        /// Identifier of the spawned agent.
        /// </summary>
        public Guid AgentId { get; set; }

        /// <summary>
        /// Name of the child agent.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Resolved profile name for the child agent.
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// Snapshot of the agent status at the time the descriptor was built.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Timestamp recorded when the child agent was spawned.
        /// </summary>
        public DateTime SpawnedAt { get; set; }

        /// <summary>
        /// The task prompt sent to the child agent on its first turn.
        /// </summary>
        public string Task { get; set; }
    }

    /// <summary>
    /// Agent item descriptor with tracking for agent-initiated changes.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentItemDescriptor : Ixrovik.Operations.ItemDescriptor
    {
        /// <summary>
        /// When several constructors exist, Newtonsoft uses this public parameterless one. Without
        /// it, deserialization would have no constructor it could pick on its own.
        /// </summary>
        public AgentItemDescriptor() : base() { }
        public AgentItemDescriptor(Sitecore.Data.Items.Item item) : base(item) { }
        public AgentItemDescriptor(Sitecore.Data.ItemUri item) : base(item) { }
        public AgentItemDescriptor(Guid id, string language, int versionNumber) : base(id, language, versionNumber) { }

        /// <summary>
        /// Indicates whether the agent has edited this item.
        /// </summary>
        public bool CreatedByAgent { get; set; }
    }

    /// <summary>
    /// Summarised stats for chat sessions - could be for user or globally in system
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentChatStatistics
    {
        public int TotalChats { get; set; }
        public int ActiveChats { get; set; }
        public int CompletedChats { get; set; }
        public int TotalMessages { get; set; }
        public int TotalTokensUsed { get; set; }
        public int TotalInputTokens { get; set; }
        public int TotalOutputTokens { get; set; }
        public int TotalCachedInputTokens { get; set; }
        public DateTime? FirstChatDate { get; set; }
        public DateTime? LastChatDate { get; set; }
        public double AverageMessagesPerChat { get; set; }
        public double AverageTokensPerChat { get; set; }
    }

    /// <summary>
    /// Prompt queue to handle background prompts
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentPromptQueue
    {
        public Guid Id { get; set; }
        public Guid TargetAgentId { get; set; }
        public Guid? SourceAgentId { get; set; }
        public string UserId { get; set; }
        public string Prompt { get; set; }
        public string Data { get; set; } // JSON serialized data for the prompt
        public int Priority { get; set; } = 0; // Higher number = higher priority
        public AgentPromptStatus Status { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? ScheduledFor { get; set; }
        public DateTime? ProcessedDate { get; set; }

        // Navigation properties
        public Agent TargetAgent { get; set; }
        public Agent SourceAgent { get; set; }
    }

    /// <summary>
    /// In-memory storage for approvals
    /// </summary>
    public class InMemoryApproval
    {
        public string ToolCallId { get; set; }

        /// <summary>Whether this tool call has been approved.</summary>
        public bool IsApproved { get; set; }

        /// <summary>User who submitted the approval decision.</summary>
        public string ApprovedBy { get; set; }

        /// <summary>Timestamp of the approval decision.</summary>
        public DateTime? ApprovedAt { get; set; }

        /// <summary>User who submitted the rejection decision.</summary>
        public string RejectedBy { get; set; }

        /// <summary>Reason for rejection.</summary>
        public string RejectedReason { get; set; }

        /// <summary>Timestamp of the rejection decision.</summary>
        public DateTime? RejectedAt { get; set; }
    }

    /// <summary>
    /// Structured request produced when an agent function needs UI dialog interaction.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentDialogRequest
    {
        [JsonProperty("dialogType")]
        public string DialogType { get; set; }

        /// <summary>
        /// Uses the same JSON name, "callbackId", as AgentDialogResponse.CallbackId.
        /// </summary>
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("toolCallId")]
        public string ToolCallId { get; set; }

        [JsonProperty("targetSessionId")]
        public string TargetSessionId { get; set; }

        /// <summary>
        /// Opaque, type-specific context forwarded to the dialog handler.
        /// </summary>
        [JsonProperty("parameters")]
        public object Parameters { get; set; }

        /// <summary>
        /// Optional title for the dialog.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Optional description/prompt for the dialog.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }
    }

    /// <summary>
    /// Result returned from the UI after the user completes or cancels an interactive dialog.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class AgentDialogResponse
    {
        [JsonProperty("callbackId")]
        public string CallbackId { get; set; }

        /// <summary>
        /// False when the JSON omits the property.
        /// </summary>
        [JsonProperty("cancelled")]
        public bool Cancelled { get; set; }

        /// <summary>
        /// Type-specific result, serialized as a JSON string.
        /// </summary>
        [JsonProperty("resultJson")]
        public string ResultJson { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Parameters context for <see cref="Ixrovik.Ai.Tools.Dialogs.ComponentTypeSelectorTool"/>.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class ComponentTypeSelectorParameters
    {
        [JsonProperty("placeholderKey")]
        public string PlaceholderKey { get; set; }

        /// <summary>
        /// Either bound may be null, and this class does not relate one to the other.
        /// </summary>
        [JsonProperty("minSelections")]
        public int? MinSelections { get; set; }

        [JsonProperty("maxSelections")]
        public int? MaxSelections { get; set; }

        /// <summary>
        /// The defaults "placeholder" and true apply when the JSON omits these properties. An
        /// explicit null for mode sets Mode to null.
        /// </summary>
        [JsonProperty("mode")]
        public string Mode { get; set; } = "placeholder";

        [JsonProperty("allowMultiple")]
        public bool AllowMultiple { get; set; } = true;

        /// <summary>
        /// Null unless assigned or present in the JSON.
        /// </summary>
        [JsonProperty("availableTypes")]
        public List<ComponentTypeSelection> AvailableTypes { get; set; }
    }

    /// <summary>
    /// A single selected component type returned by <see cref="Ixrovik.Ai.Tools.Dialogs.ComponentTypeSelectorTool"/>.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class ComponentTypeSelection
    {
        [JsonProperty("typeId")]
        public string TypeId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("icon")]
        public string Icon { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
    }

    /// <summary>
    /// Parameters context for <see cref="Ixrovik.Ai.Tools.Dialogs.QuestionnaireTool"/>.
    /// </summary>
    [Serializable]
    [PreserveNames]
    public class QuestionnaireParameters
    {
        [JsonProperty("questions")]
        public List<QuestionnaireQuestion> Questions { get; set; }

        [JsonProperty("taskId")]
        public string TaskId { get; set; }
    }
}
