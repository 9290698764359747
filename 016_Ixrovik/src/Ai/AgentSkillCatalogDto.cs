/*
 * Groups skill records with two optional lists of Guid identifiers.
 */
namespace Ixrovik.Ai;

[PreserveNames]
public class AgentSkillCatalogDto
{
    public AgentSkillDto[]? Skills { get; set; }
    public Guid[]? RootIds { get; set; }
    public Guid[]? SelectableTemplateIds { get; set; }
}
