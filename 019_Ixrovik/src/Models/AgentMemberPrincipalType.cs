/*
 * Principal kinds for agent membership, with fixed values 0 and 1.
 */
namespace Ixrovik.Models
{
    [PreserveNames]
    public enum AgentMemberPrincipalType
    {
        User = 0,
        Role = 1
    }
}
