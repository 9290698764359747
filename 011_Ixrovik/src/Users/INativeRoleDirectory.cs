namespace Ixrovik.Users;

/// <summary>Directory of native role names available for role-scoped sharing.</summary>
public interface INativeRoleDirectory
{
    /// <summary>
    /// Returns every role name, for use in sharing pickers.
    /// </summary>
    IReadOnlyList<string> GetAllNames();
    bool Exists(string roleName);
}
