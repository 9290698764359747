namespace Ixrovik.Server.Security;

/// <summary>
/// One account as the security administration screen lists it. <see cref="LockedUntilUtc"/> is
/// set only while a lockout still runs; <see cref="AdministratorGrantedBy"/> names the CMS roles
/// that made the account an administrator.
/// </summary>
internal sealed record RuntimeUserAdminDto(
    string SubjectId,
    string UserName,
    string DisplayName,
    string Email,
    bool IsAdministrator,
    bool IsDisabled,
    bool IsLimitedPreviewUser,
    bool MustChangePassword,
    IReadOnlyList<string> RoleNames,
    bool HasPassword,
    IReadOnlyList<RuntimeSignInMethodDto> SignInMethods,
    DateTime? LastSignInUtc,
    DateTime? LockedUntilUtc,
    IReadOnlyList<string> AdministratorGrantedBy,
    bool AdministratorRemovedByHand);
