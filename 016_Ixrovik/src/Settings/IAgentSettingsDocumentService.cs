/*
 * A document-level service over agent profiles, tools, skills and settings folders, each with
 * list, read, create, patch, delete and reset operations. Most calls take an
 * AgentSettingsAuthorizationContext; the catalog reads and GetFolders do not. Writes carry a
 * mutation id plus an expected-absent flag on create or an expected revision on delete and reset,
 * matching the inputs of IAgentSettingsRepository. Patches carry one request object instead.
 * IAgentSettingsCapabilityIssuer issues a capability for an operation id and a set of allowed
 * actions.
 */
namespace Ixrovik.Settings;

public interface IAgentSettingsDocumentService
{
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetProfiles(
        AgentSettingsAuthorizationContext authorization);
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetTools(
        AgentSettingsAuthorizationContext authorization);
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetSkills(
        AgentSettingsAuthorizationContext authorization);
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetProfileCatalog();
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetToolCatalog();
    IReadOnlyList<AgentSettingsDocumentSummaryDto> GetSkillCatalog();
    AgentProfileDocumentDto GetProfile(
        Guid id, AgentSettingsAuthorizationContext authorization);
    AgentToolDocumentDto GetTool(
        Guid id, AgentSettingsAuthorizationContext authorization);
    AgentSkillDocumentDto GetSkill(
        Guid id, AgentSettingsAuthorizationContext authorization);
    /// <summary>
    /// Creation takes the config type rather than a DTO, together with expectedAbsent, and returns
    /// the stored document as a DTO.
    /// </summary>
    AgentProfileDocumentDto CreateProfile(
        AgentProfileConfig document, bool expectedAbsent, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentToolDocumentDto CreateTool(
        AgentToolConfig document, bool expectedAbsent, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentSkillDocumentDto CreateSkill(
        AgentSkillConfig document, bool expectedAbsent, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentProfileDocumentDto PatchProfile(
        AgentProfilePatchRequest patch, AgentSettingsAuthorizationContext authorization);
    AgentToolDocumentDto PatchTool(
        AgentToolPatchRequest patch, AgentSettingsAuthorizationContext authorization);
    AgentSkillDocumentDto PatchSkill(
        AgentSkillPatchRequest patch, AgentSettingsAuthorizationContext authorization);
    /// <summary>
    /// Delete returns nothing, while the Reset calls below return the reset document's DTO.
    /// </summary>
    void DeleteProfile(
        Guid id, string expectedRevision, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    void DeleteTool(
        Guid id, string expectedRevision, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    void DeleteSkill(
        Guid id, string expectedRevision, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentProfileDocumentDto ResetProfile(
        Guid id,
        string expectedRevision,
        Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentToolDocumentDto ResetTool(
        Guid id,
        string expectedRevision,
        Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentSkillDocumentDto ResetSkill(
        Guid id,
        string expectedRevision,
        Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    /// <summary>
    /// GetFolders selects by owner area, given as a plain string.
    /// </summary>
    IReadOnlyList<AgentSettingsFolderDocumentDto> GetFolders(
        string ownerArea);
    AgentSettingsFolderDocumentDto CreateFolder(
        SettingsFolderConfig folder, bool expectedAbsent, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentSettingsFolderDocumentDto PatchFolder(
        AgentSettingsFolderPatchRequest patch,
        AgentSettingsAuthorizationContext authorization);
    void DeleteFolder(
        Guid id, string expectedRevision, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
    AgentSettingsFolderDocumentDto ResetFolder(
        Guid id, string expectedRevision, Guid mutationId,
        AgentSettingsAuthorizationContext authorization);
}

public interface IAgentSettingsCapabilityIssuer
{
    /// <summary>
    /// allowedActions are plain strings, the same type as the action CanManage checks. lifetime is
    /// optional and defaults to null.
    /// </summary>
    AgentSettingsCapability Issue(
        Guid operationId,
        IEnumerable<string> allowedActions,
        TimeSpan? lifetime = null);
}
