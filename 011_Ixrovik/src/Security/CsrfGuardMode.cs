namespace Ixrovik.Security;

/// <summary>
/// Whether the CSRF guard only warns or enforces.
/// </summary>
public enum CsrfGuardMode
{
    /// <summary>
    /// Warn only reports requests that would fail, so switching to Enforce can start rejecting
    /// them.
    /// </summary>
    Warn,
    Enforce
}
