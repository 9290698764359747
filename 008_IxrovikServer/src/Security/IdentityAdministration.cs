/*
 * Defines immutable request records that carry user, role and migration-repair data as positional
 * values with value-based equality.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;

namespace Ixrovik.Server.Security;

internal sealed record CreateRuntimeUserRequest(
    string UserName,
    string Password,
    string DisplayName,
    string Email,
    bool IsAdministrator,
    IReadOnlyList<string> RoleNames);

/// <summary>
/// Unlike the create request, this one carries a disabled flag and takes the password last, as
/// NewPassword.
/// </summary>
internal sealed record UpdateRuntimeUserRequest(
    string UserName,
    string DisplayName,
    string Email,
    bool IsAdministrator,
    bool IsDisabled,
    IReadOnlyList<string> RoleNames,
    string NewPassword);

internal sealed record CreateRuntimeRoleRequest(string Name);

internal sealed record RepairIdentityMigrationRequest(string LegacyName, string SubjectId);
