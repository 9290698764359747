/*
 * Three visibility modes, explicitly numbered 0 to 2.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public enum AgentVisibilityMode
    {
        Private = 0,
        ProjectMembers = 1,
        ExplicitMembers = 2
    }
}
