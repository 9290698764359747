/*
 * Runs the directory's asynchronous role calls synchronously, blocking the caller until each
 * finishes.
 */
namespace System.Web.Security
{
    /// <summary>
    /// Classic role management over the program's user directory.
    /// </summary>
    public static class Roles
    {
        public static bool RoleExists(string roleName)
        {
            // GetResult rethrows a failed task's exception itself, not wrapped in an
            // AggregateException.
            return Membership.Directory().RoleExistsAsync(roleName).GetAwaiter().GetResult();
        }

        public static void CreateRole(string roleName)
        {
            // Only role creation checks its name here; a null, empty or whitespace name fails
            // before the directory is reached.
            if (string.IsNullOrWhiteSpace(roleName))
            {
                throw new ArgumentException("The role name is empty.", nameof(roleName));
            }

            Membership.Directory().CreateRoleAsync(roleName).GetAwaiter().GetResult();
        }

        public static void AddUserToRoles(string username, string[] roleNames)
        {
            Membership.Directory().AddUserToRolesAsync(username, roleNames).GetAwaiter().GetResult();
        }
    }
}
