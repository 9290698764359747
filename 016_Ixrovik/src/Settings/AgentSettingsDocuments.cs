/*
 * Declares the transfer shapes for agent settings documents: a shared summary carrying identity,
 * origin, edit/reset/delete flags, revision and mutation id, extended by profile, tool and skill
 * documents. Mutation requests name a mutation id and a target id; create requests add an
 * ExpectedAbsent flag and patch requests an ExpectedRevision string.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Settings
{
    /// <summary>
    /// Non-nullable strings default to empty rather than null, so a freshly built summary reads
    /// back Key, DisplayName and Revision as empty strings.
    /// </summary>
    public class AgentSettingsDocumentSummaryDto
    {
        public Guid Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public AgentSettingsOrigin Origin { get; set; }
        public bool HasOverride { get; set; }
        public bool CanEdit { get; set; }
        public bool CanReset { get; set; }
        public bool CanDelete { get; set; }
        public string? ReadOnlyReason { get; set; }
        public Guid? ItemId { get; set; }
        public bool RecoveryPending { get; set; }
        public Guid? FolderId { get; set; }
        public Guid? TemplateId { get; set; }
        public bool Disabled { get; set; }
        public string Revision { get; set; } = string.Empty;
        public Guid? MutationId { get; set; }
    }

    public sealed class AgentProfileDocumentDto : AgentSettingsDocumentSummaryDto
    {
        /// <summary>
        /// Fields, Prompts and PreconfiguredTodos use the same types and the same case-insensitive
        /// key comparison as AgentProfileConfig, so field lookups behave alike on both.
        /// </summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<AgentPromptConfig> Prompts { get; set; } = new List<AgentPromptConfig>();
        public List<AgentProfileTodoConfig> PreconfiguredTodos { get; set; } = new List<AgentProfileTodoConfig>();
    }

    public sealed class AgentToolDocumentDto : AgentSettingsDocumentSummaryDto
    {
        public string? FunctionName { get; set; }
        public string? Label { get; set; }
        public string? Description { get; set; }
        public bool HiddenFromMcp { get; set; }
        public string? Script { get; set; }
        public string? SchemaJson { get; set; }
        public string? ApprovalScript { get; set; }
        /// <summary>
        /// The tool's profile ids are a plain Guid list that starts empty rather than null and
        /// allows duplicates.
        /// </summary>
        public List<Guid> AllowedAgentProfileIds { get; set; } = new List<Guid>();
        public bool AutoApproveSpawn { get; set; }
        public Guid? ModelId { get; set; }
        public Guid? LinkedServerId { get; set; }
        public string? McpSchemaJson { get; set; }
        public string? AvailableSizes { get; set; }
        public string? AvailableQualityOptions { get; set; }
        public string? AvailableModerationOptions { get; set; }
        public bool CreateUserFolders { get; set; }
        public Guid? DefaultMediaFolderId { get; set; }
        /// <summary>
        /// Unlike profile Fields, this map uses the default comparer, so keys that differ only in
        /// case are distinct entries.
        /// </summary>
        public Dictionary<string, string> ExtraFields { get; set; } = new Dictionary<string, string>();
    }

    public sealed class AgentSkillDocumentDto : AgentSettingsDocumentSummaryDto
    {
        public string? Description { get; set; }
        public string? Instructions { get; set; }
        public string? ContentAllowancesRaw { get; set; }
        public string? FilesystemAllowancesRaw { get; set; }
        public string? ProvidersRaw { get; set; }
        public string? RequiredCapabilitiesRaw { get; set; }
        /// <summary>
        /// Both id lists start empty; nothing in this type checks that the ids refer to existing
        /// profiles or tools.
        /// </summary>
        public List<Guid> AllowedAgentProfileIds { get; set; } = new List<Guid>();
        public List<Guid> AdditionalAllowedToolIds { get; set; } = new List<Guid>();
    }

    public abstract class AgentSettingsMutationRequest
    {
        public Guid MutationId { get; set; }
        public Guid Id { get; set; }
    }

    public class AgentSettingsCreateRequest : AgentSettingsMutationRequest
    {
        public bool ExpectedAbsent { get; set; }
    }

    public class AgentSettingsPatchRequest : AgentSettingsMutationRequest
    {
        public string ExpectedRevision { get; set; } = string.Empty;
    }
}
