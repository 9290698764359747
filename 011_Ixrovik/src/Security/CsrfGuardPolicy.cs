namespace Ixrovik.Security;

/// <summary>
/// Reads the CSRF guard's configured mode.
/// </summary>
public static class CsrfGuardPolicy
{
    /// <summary>
    /// "Warn" (any case, surrounding blanks ignored) selects <see cref="CsrfGuardMode.Warn"/>;
    /// anything else, a missing setting included, enforces.
    /// </summary>
    public static CsrfGuardMode ParseMode(string value)
        => string.Equals(value?.Trim(), nameof(CsrfGuardMode.Warn), System.StringComparison.OrdinalIgnoreCase)
            ? CsrfGuardMode.Warn
            : CsrfGuardMode.Enforce;
}
