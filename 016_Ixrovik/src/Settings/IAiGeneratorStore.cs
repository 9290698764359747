/*
 * Read-side stores for CMS guidance, agent profiles, skills, tools and AI generators. Each returns
 * all of its entries, and some also look one up by SettingsId. The profile and tool stores also
 * keep write methods marked Obsolete.
 */
namespace Ixrovik.Settings;

public interface IAgentCmsGuidanceStore
{
    IReadOnlyList<AgentCmsGuidanceConfig> GetAll();
}

public interface IAgentProfileStore
{
    IReadOnlyList<AgentProfileConfig> GetAll();
    AgentProfileConfig Get(SettingsId id);

    /// <summary>
    /// Calls to these Obsolete members compile with a warning that points to
    /// IAgentSettingsDocumentService. Unlike that service, these writes take no expected revision,
    /// mutation id or authorization context.
    /// </summary>
    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    SettingsId Create(AgentProfileConfig config);

    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    void Update(AgentProfileConfig config);

    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    void Delete(SettingsId id);
}

public interface IAgentSkillStore
{
    /// <summary>
    /// includeDisabled defaults to false.
    /// </summary>
    IReadOnlyList<AgentSkillConfig> GetAll(bool includeDisabled = false);
}

public interface IAgentToolStore
{
    IReadOnlyList<AgentToolConfig> GetAll();
    AgentToolConfig Get(SettingsId id);

    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    SettingsId Create(AgentToolConfig config);

    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    void Update(AgentToolConfig config);

    [Obsolete("Use IAgentSettingsDocumentService; unconditional consumer-store writes retire in W8.")]
    void Delete(SettingsId id);
}

public interface IAiGeneratorStore
{
    IReadOnlyList<AiGeneratorConfig> GetAll();
    AiGeneratorConfig Get(SettingsId id);
}
