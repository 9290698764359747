/*
 * Checks project access by ranking permissions Owner 3, Editor 2 and Viewer 1, with names matched
 * case-insensitively. EnsurePermission throws when the caller has no permission or too low a rank,
 * using HasPermission for the comparison.
 */
namespace Ixrovik.Tasks;

using System;

/// <summary>
/// Preserves project authorization while isolating its management flow from task execution.
/// </summary>
internal static class ProjectPermissionPolicy
{
    public static void EnsurePermission(string permission, string requiredPermission)
    {
        // A blank permission means no access at all and gets its own message, before any rank
        // check.
        if (string.IsNullOrWhiteSpace(permission))
        {
            throw new UnauthorizedAccessException("You do not have access to this project");
        }

        // Normalizing first makes the message name the canonical form, so "editor" is reported as
        // "Editor".
        var required = NormalizePermission(requiredPermission);
        if (!HasPermission(permission, required))
        {
            throw new UnauthorizedAccessException($"Requires '{required}' permission");
        }
    }

    public static bool HasPermission(string permission, string requiredPermission)
    {
        var requiredRank = PermissionRank(requiredPermission);
        // An unknown required permission ranks 0 and denies everyone, even Owner; Editor (2) meets
        // Viewer (1) but not Owner (3).
        return requiredRank > 0 && PermissionRank(permission) >= requiredRank;
    }

    public static string NormalizePermission(string permission)
    {
        if (string.IsNullOrWhiteSpace(permission))
        {
            return null;
        }

        if (permission.Equals("Owner", StringComparison.OrdinalIgnoreCase)) return "Owner";
        if (permission.Equals("Editor", StringComparison.OrdinalIgnoreCase)) return "Editor";
        if (permission.Equals("Viewer", StringComparison.OrdinalIgnoreCase)) return "Viewer";
        // Unrecognized names come back unchanged and later rank 0.
        return permission;
    }

    private static int PermissionRank(string permission)
    {
        switch (NormalizePermission(permission))
        {
            case "Owner":
                return 3;
            case "Editor":
                return 2;
            case "Viewer":
                return 1;
            default:
                return 0;
        }
    }
}
