/*
 * Holds one skill's id, name, disabled flag and texts, plus the profiles, tools, providers and
 * capabilities linked to it; every array and string may be null.
 */
namespace Ixrovik.Ai;

[PreserveNames]
public class AgentSkillDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public bool Disabled { get; set; }
    public string? Description { get; set; }
    public string? Instructions { get; set; }
    public AgentSkillProfileDto[]? AllowedAgentProfiles { get; set; }
    public string[]? AdditionalAllowedTools { get; set; }
    public string[]? Providers { get; set; }
    public string[]? RequiredCapabilities { get; set; }
}
