/*
 * Pairs a profile Guid with an optional name, nothing more.
 */
namespace Ixrovik.Ai;

[PreserveNames]
public class AgentSkillProfileDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}
