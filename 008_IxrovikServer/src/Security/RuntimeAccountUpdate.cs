namespace Ixrovik.Server.Security;

/// <summary>
/// The full post-state of a runtime account.
/// </summary>
internal sealed record RuntimeAccountUpdate(
    string DisplayName,
    string? Email,
    bool IsAdministrator,
    bool IsDisabled,
    IReadOnlyList<string> RoleNames);

/// <summary>
/// Result of applying a RuntimeAccountUpdate; UnknownRole is only set when a requested role name
/// could not be resolved.
/// </summary>
internal sealed record RuntimeAccountUpdateOutcome(
    RuntimeAccountUpdateStatus Status,
    bool StampRotated,
    string? UnknownRole = null);
