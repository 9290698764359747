#nullable disable
namespace Ixrovik.Users;

/// <summary>
/// Normalises user names for comparison: trims, drops a leading domain part and
/// lower-cases. Returns null for an empty name.
/// </summary>
public static class UserNameNormalization
{
    /// <summary>
    /// Example: "  DOMAIN\Editor " becomes "editor". With several backslashes only the last part is
    /// kept.
    /// </summary>
    public static string Normalize(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return null;

        string name = userName.Trim();
        int separator = name.LastIndexOf('\\');
        if (separator >= 0)
            name = name.Substring(separator + 1);

        // Trimmed again for a space after the separator. "DOMAIN\" or "DOMAIN\ " yields null.
        name = name.Trim();
        return name.Length != 0 ? name.ToLowerInvariant() : null;
    }
}
