namespace Ixrovik.Server.Security.SignIn;

/// <summary>
/// What a reconciliation pass decided. Added are the grants that just became true; Removed those that
/// ceased to hold; Change is the role-level delta; and DecidedBy is the one grant behind the decision,
/// if any.
/// </summary>
internal sealed record CmsAdministratorDecision(
    IReadOnlyList<CmsAdministratorGrant> Added,
    IReadOnlyList<CmsAdministratorGrant> Removed,
    CmsAdministratorChange Change,
    CmsAdministratorGrant? DecidedBy)
{
    /// <summary>The grants that were confirmed as still holding.</summary>
    public IReadOnlyList<CmsAdministratorGrant> Confirmed { get; init; } = Array.Empty<CmsAdministratorGrant>();

    /// <summary>
    /// Shared empty decision; Confirmed keeps its empty default, so IsEmpty is true for it.
    /// </summary>
    internal static CmsAdministratorDecision Nothing { get; } = new(
        Array.Empty<CmsAdministratorGrant>(),
        Array.Empty<CmsAdministratorGrant>(),
        CmsAdministratorChange.None,
        DecidedBy: null);

    /// <summary>
    /// True when nothing was added, removed or confirmed and the role-level change is none.
    /// </summary>
    public bool IsEmpty => Added.Count == 0 && Removed.Count == 0 && Confirmed.Count == 0 && Change == CmsAdministratorChange.None;
}

/// <summary>
/// One administrator grant, identified by provider and scope.
/// </summary>
internal sealed record CmsAdministratorGrant(string Provider, string Scope);
