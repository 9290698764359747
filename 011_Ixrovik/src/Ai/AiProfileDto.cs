namespace Ixrovik.Ai
{
    /// <summary>
    /// The editor-UI wire shape of <see cref="AgentProfile"/> — the counterpart to
    /// <see cref="AiModelDto.FromModel"/>.
    /// </summary>
    [PreserveNames]
    public class AiProfileDto
    {
        /// <summary>The profile row id.</summary>
        public System.Guid Id { get; set; }

        /// <summary>The profile display name.</summary>
        public string Name { get; set; }

        /// <summary>
        /// The profile's default model.
        /// </summary>
        public System.Guid? DefaultModelId { get; set; }

        /// <summary>Whether auto mode is available for the profile.</summary>
        public bool AutoModeAvailable { get; set; }

        /// <summary>
        /// The profile's available models (<see cref="AiModelDto.FromModel"/>).
        /// </summary>
        public System.Collections.Generic.List<AiModelDto> Models { get; set; }

        /// <summary>The predefined prompts.</summary>
        public System.Collections.Generic.List<AiPredefinedPrompt> Prompts { get; set; }

        /// <summary>The chat empty-state greeting.</summary>
        public string GreetingMessage { get; set; }

        public string GreetingCopy { get; set; }

        /// <summary>The chat header label.</summary>
        public string DisplayTitle { get; set; }

        public string AgentName { get; set; }

        public string Description { get; set; }

        public string SvgIcon { get; set; }

        public bool IncludeEditorContext { get; set; }

        public bool IncludeLiveEditorContext { get; set; }

        public bool CaptureEditorContextOnCreate { get; set; }

        public bool HiddenFromOverview { get; set; }

        public bool IsDefault { get; set; }

        /// <summary>Profile dashboard group label.</summary>
        public string? Category { get; set; }

        /// <summary>This profile's ordering within its category.</summary>
        public int CategoryOrder { get; set; }

        public bool AutoStartOnCreate { get; set; }

        /// <summary>
        /// The profile's spend ceiling.
        /// </summary>
        public decimal? CostLimit { get; set; }

        /// <summary>
        /// <see cref="AgentProfile.IncludeUserBrowseHistory"/> on the wire.
        /// </summary>
        public int IncludeUserBrowseHistory { get; set; }

        public int ConversationHistoryPairs { get; set; }

        public bool IncludeUserFavorites { get; set; }

        public bool EnableDocumentUpload { get; set; }

        public bool EnableMemory { get; set; }

        public bool Deterministic { get; set; }

        /// <summary>
        /// The maximum document size in megabytes.
        /// </summary>
        public int MaxDocumentSizeMB { get; set; }

        public System.Collections.Generic.List<AllowedSwitchProfileDto> AllowedSwitchProfiles { get; set; }

        public System.Collections.Generic.List<AllowedSkillDto> AllowedSkills { get; set; }

        public System.Collections.Generic.List<string> DefaultToolNames { get; set; }

        public System.Collections.Generic.List<string> ReadOnlyToolNames { get; set; }

        public System.Collections.Generic.List<string> OnDemandToolNames { get; set; }

        public System.Collections.Generic.List<ContentAllowanceDefinition> ContentAllowances { get; set; }

        public System.Collections.Generic.List<FilesystemAllowanceDefinition> FilesystemAllowances { get; set; }

        public System.Collections.Generic.List<AllowedSkillDto> PreloadSkills { get; set; }

        public System.Collections.Generic.List<AllowedSkillDto> AvailableSkills { get; set; }

        public System.Collections.Generic.List<AiPreconfiguredTodoDto> PreconfiguredTodos { get; set; }
    }
}
