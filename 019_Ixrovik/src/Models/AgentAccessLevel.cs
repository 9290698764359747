namespace Ixrovik.Models;

/// <summary>
/// Access level a user has for an agent.
/// </summary>
[PreserveNames]
public enum AgentAccessLevel
{
    /// <summary>
    /// None is 0, so an uninitialised level grants no access.
    /// </summary>
    None = 0,
    View = 1,
    FullAccess = 2
}
