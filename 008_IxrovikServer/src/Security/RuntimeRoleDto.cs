namespace Ixrovik.Server.Security;

/// <summary>One row of the role screen as the security admin endpoints send it.</summary>
internal sealed record RuntimeRoleDto(string Name, int MemberCount, bool IsAdministrators);
