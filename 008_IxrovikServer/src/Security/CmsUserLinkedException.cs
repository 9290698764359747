namespace Ixrovik.Server.Security;

/// <summary>
/// Thrown when the CMS user is already linked to another Ixrovik person; nothing is linked.
/// </summary>
public sealed class CmsUserLinkedException(string provider, string scope, IReadOnlyList<Guid> heldBy)
    : InvalidOperationException($"The {provider} user is already linked to another Ixrovik person; nothing was linked in {scope}.")
{
    /// <summary>
    /// HeldBy lists the people who already hold the CMS user, so the caller can report them without
    /// querying again.
    /// </summary>
    public string Provider { get; } = provider;
    public string Scope { get; } = scope;
    public IReadOnlyList<Guid> HeldBy { get; } = heldBy;
}
