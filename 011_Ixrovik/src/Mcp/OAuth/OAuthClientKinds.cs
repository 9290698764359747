namespace Ixrovik.Mcp.OAuth;

/// <summary>
/// The three client kinds.
/// </summary>
public static class OAuthClientKinds
{
    /// <summary>
    /// These strings are matched against stored client records, so changing a value orphans
    /// existing clients.
    /// </summary>
    public const string Static = "Static";
    public const string Cimd = "CIMD";
    public const string Dynamic = "Dynamic";
}

/// <summary>
/// How one refresh-token exchange concluded.
/// </summary>
public enum RefreshRotationOutcome
{
    /// <summary>
    /// Reused is reported apart from Invalid, so a replayed token can be told from an unknown one.
    /// </summary>
    Rotated,
    Reused,
    Invalid
}
