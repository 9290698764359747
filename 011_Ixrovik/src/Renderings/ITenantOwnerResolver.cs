namespace Ixrovik.Renderings;

/// <summary>
/// Resolves the site owning a tenant-root path.
/// </summary>
public interface ITenantOwnerResolver
{
    /// <summary>
    /// Takes a tenant-root path and returns the name of the site that owns it.
    /// </summary>
    string GetOwner(string tenantRoot);
}
