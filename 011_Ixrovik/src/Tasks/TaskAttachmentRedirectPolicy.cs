using Ixrovik.Security;

namespace Ixrovik.Tasks;

/// <summary>Decides whether a stored attachment path may be used as a local redirect target.</summary>
public static class TaskAttachmentRedirectPolicy
{
    /// <summary>
    /// Null and non-local stored paths both yield false with a null path, so callers redirect only
    /// when this returns true.
    /// </summary>
    public static bool TryGetLocalRedirectPath(string storedPath, out string path)
    {
        path = LocalPaths.IsLocalPath(storedPath) ? storedPath : null;
        return path != null;
    }
}
