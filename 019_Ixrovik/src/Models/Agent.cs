using System;
using System.Collections.Generic;

namespace Ixrovik.Models
{
    public class AdminMenuConfig
    {
        public string RootItemId { get; set; }
        public string RootTemplateId { get; set; }
        public List<AdminMenuItem> MenuItems { get; set; }
        public bool IsCreateEnabled { get; set; }
    }

    public class AdminMenuItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Href { get; set; }
        public string IconId { get; set; }
        public int SortOrder { get; set; }
    }
    
    public enum AgentExecutionState
    {
        Idle,           // No execution, ready for new work
        Running,        // Currently processing
        Queued,         // Waiting for approval or resource
        Failed,         // Error occurred
        Completed,      // Execution finished (chat goes back to Idle)
        Stopped         // Execution was manually terminated
    }
    
    public class Agent
    {
        public Guid Id { get; set; }
        public Guid ChatId { get; set; }
        public string Name { get; set; }
        public string AvatarIcon { get; set; }
        public string AvatarImage { get; set; }
        public string BackgroundColor { get; set; }
        public string SkillsJson { get; set; }
        public string KnowledgeBaseUrl { get; set; }
        public string Timezone { get; set; }
        public string CreatedBy { get; set; }
        public string Visibility { get; set; }
        public AgentVisibilityMode? VisibilityModeValue { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
    
    public class AgentExecution
    {
        public Guid AgentId { get; set; }
        public string ProviderType { get; set; }  // e.g., "sitecore-marketplace" - from AiProfile.ProviderType
        public string ProfileId { get; set; }     // The AI profile ID used to create this execution
        public AgentExecutionState ExecutionState { get; set; }
        public string ExecutionContext { get; set; }  // URL, CMS view, campaign ID, etc.
        public List<string> Capabilities { get; set; }
        public string ModelName { get; set; }
        public string Timezone { get; set; }
        public string CurrentUser { get; set; }  // User currently interacting with agent
        public string MessagesJson { get; set; }
        public bool FailedResponseSent { get; set; }
        public DateTime? LastActivity { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string ErrorMessage { get; set; }
    }
    
    public class AgentState
    {
        public string ProviderType { get; set; }
        public List<ChatMessage> Messages { get; set; }
        public string State { get; set; }
        public string ExecutionContext { get; set; }
        public List<string> Capabilities { get; set; }
        public List<ToolCall> PendingToolCalls { get; set; }
        public string ModelName { get; set; }
        public string AvatarIcon { get; set; }
        public string AvatarImage { get; set; }
        public string BackgroundColor { get; set; }
        public string AgentName { get; set; }
        public string Timezone { get; set; }
        public string Visibility { get; set; }
    }

    public class AgentSessionFile
    {
        public string Id { get; set; }
        public Guid AgentId { get; set; }
        public Guid DefinitionId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long SizeBytes { get; set; }
        public Guid MediaId { get; set; }
        public AgentSessionFileStatus Status { get; set; }
        public int ExtractedTextLength { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }

    public class AgentSessionFileView
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long SizeBytes { get; set; }
        public Guid MediaId { get; set; }
        public AgentSessionFileStatus Status { get; set; }
        public int ExtractedTextLength { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }

    public class AgentVisibilityMember
    {
        public Guid Id { get; set; }
        public Guid AgentId { get; set; }
        public AgentMemberPrincipalType PrincipalType { get; set; }
        public string PrincipalIdentifier { get; set; }
        public AgentAccessLevel AccessLevel { get; set; }
        public DateTime AddedAt { get; set; }
        public string AddedBy { get; set; }
    }
    
    /// <summary>
    /// Represents a project-level avatar preset that can be used by agents across a project.
    /// Supports three types: emoji, color, or image.
    /// </summary>
    public class AvatarPreset
    {
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public AvatarPresetType Type { get; set; }
        
        /// <summary>
        /// Emoji character, hex color code (#RRGGBB), or Sitecore media URL depending on type.
        /// </summary>
        public string Value { get; set; }
        
        /// <summary>
        /// Display name of the avatar preset.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Username of the person who created this preset.
        /// </summary>
        public string CreatedBy { get; set; }
        
        /// <summary>
        /// Timestamp when the preset was created (UTC).
        /// </summary>
        public DateTime CreatedAt { get; set; }
        
        /// <summary>
        /// Timestamp when the preset was last modified (UTC).
        /// </summary>
        public DateTime ModifiedAt { get; set; }
    }
}
