namespace Ixrovik.Ai;

/// <summary>
/// Sources of the allowances an agent gets from its profile and its skills. All share the
/// "preconfigured:" prefix, so one synchronization pass can revoke them together before
/// registering them again.
/// </summary>
public static class PreconfiguredAllowanceSources
{
    private const string Prefix = "preconfigured:";

    public static string ForProfile(Guid profileId) => Prefix + "profile:" + profileId.ToString("D");

    public static string ForSkill(Guid skillId) => Prefix + "skill:" + skillId.ToString("D");
}
