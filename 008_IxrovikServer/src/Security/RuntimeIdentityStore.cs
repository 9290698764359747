/*
 * Configuration shapes for runtime security, plus immutable records for a stored user and an
 * identity migration entry. RuntimeSecurityOptions nests the OIDC, local-login and bootstrap-admin
 * settings, and every property has an initializer, so values missing from configuration fall back
 * to these defaults. A user record carries its password hash, salt and iteration count together
 * with its lockout and failure counters.
 */
using System.Security.Cryptography;

namespace Ixrovik.Server.Security;

internal sealed class RuntimeSecurityOptions
{
    public const string SectionName = "Ixrovik:Security";

    /// <summary>
    /// Binds from the Ixrovik:Security section, e.g. Ixrovik:Security:BootstrapAdmin:UserName.
    /// </summary>
    public BootstrapAdminOptions BootstrapAdmin { get; set; } = new();
    public RuntimeOidcOptions Oidc { get; set; } = new();
    public RuntimeLocalLoginOptions LocalLogin { get; set; } = new();
    public string EnforceRealIdentity { get; set; } = "Enforce";
    public string[] PublicPathPrefixes { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Each user record also stores its own iteration count, separate from this default.
    /// </summary>
    public int PasswordIterations { get; set; } = 210000;
    public int MaxFailedAccessAttempts { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 15;
    public int CookieHours { get; set; } = 8;
}

internal sealed class RuntimeOidcOptions
{
    public bool Enabled { get; set; }
    public string? Authority { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string DisplayName { get; set; } = "Single sign-on";
    public bool RequireHttpsMetadata { get; set; } = true;
    public bool JustInTimeProvisioning { get; set; } = true;
}

internal sealed class RuntimeLocalLoginOptions
{
    public string Mode { get; set; } = "Visible";
}

internal sealed class BootstrapAdminOptions
{
    public string UserName { get; set; } = "Admin";
    public string? Password { get; set; }
    public string? Email { get; set; }
    public string DisplayName { get; set; } = "Ixrovik Administrator";
}

internal sealed record RuntimeUserRecord(
    Guid SubjectId,
    string UserName,
    string? Email,
    string DisplayName,
    bool IsAdministrator,
    bool IsDisabled,
    bool IsLimitedPreviewUser,
    bool MustChangePassword,
    Guid SecurityStamp,
    DateTime? LockoutEndUtc,
    int AccessFailedCount,
    byte[]? PasswordHash,
    byte[]? PasswordSalt,
    int PasswordIterations,
    IReadOnlyList<string> RoleNames
)
{
    /// <summary>
    /// Locked only while the lockout end is strictly later than utcNow; null means never locked,
    /// and an end of 10:15 checked at 10:15 already counts as unlocked.
    /// </summary>
    public bool IsLockedOut(DateTime utcNow) => LockoutEndUtc is not null && LockoutEndUtc > utcNow;
}

internal sealed record IdentityMigrationRecord(string LegacyName, string SubjectId, string ResolutionSource, bool IsAmbiguous, DateTime UpdatedUtc);
