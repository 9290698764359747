/*
 * Plain data shapes that describe an AI agent profile together with its models, prompts, skills,
 * switchable profiles and preconfigured to-dos. They carry values only and contain no logic.
 */
using System;
using System.Collections.Generic;

namespace Ixrovik.Ai
{
    [PreserveNames]
    public class AiModelDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    [PreserveNames]
    public class AiProfileDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a profile can carry no default model id.
        /// </summary>
        public Guid? DefaultModelId { get; set; }
        public List<AiModelDto> Models { get; set; }
        public List<AiPredefinedPrompt> Prompts { get; set; }
        public string GreetingMessage { get; set; }
        public string DisplayTitle { get; set; }
        public string AgentName { get; set; }
        public string Description { get; set; }
        public string SvgIcon { get; set; }
        public string EditorContextMode { get; set; }
        public bool HiddenFromOverview { get; set; }

        /// <summary>
        /// Nullable, so "no limit set" can be told apart from a limit of zero.
        /// </summary>
        public decimal? CostLimit { get; set; }

        public int IncludeUserBrowseHistory { get; set; }

        public int ConversationHistoryPairs { get; set; }

        public bool IncludeUserFavorites { get; set; }

        public bool EnableDocumentUpload { get; set; }

        public bool Deterministic { get; set; }

        public int MaxDocumentSizeMB { get; set; }

        /// <summary>
        /// Profiles this profile is allowed to switch to, as Id + Name pairs.
        /// </summary>
        public List<AllowedSwitchProfileDto> AllowedSwitchProfiles { get; set; }

        /// <summary>
        /// Skills this agent profile is allowed to load, as Id + Name pairs.
        /// </summary>
        public List<AllowedSkillDto> AllowedSkills { get; set; }

        public List<string> AllowedToolNames { get; set; }

        public List<string> ReadOnlyToolNames { get; set; }

        /// <summary>
        /// PreloadSkills and AvailableSkills use the same Id and Name shape as AllowedSkills.
        /// </summary>
        public List<AllowedSkillDto> PreloadSkills { get; set; }

        public List<AllowedSkillDto> AvailableSkills { get; set; }

        public List<AiPreconfiguredTodoDto> PreconfiguredTodos { get; set; }
    }

    [PreserveNames]
    public class AllowedSwitchProfileDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    [PreserveNames]
    public class AllowedSkillDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    [PreserveNames]
    public class AiPreconfiguredTodoDto
    {
        /// <summary>
        /// This Id is a string, while the other DTO ids are Guids.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public string Instructions { get; set; }
        /// <summary>
        /// Nullable, so a to-do may name no agent profile.
        /// </summary>
        public Guid? AgentProfileId { get; set; }
    }
}
