namespace Ixrovik.Server.ProjectionRetirement;

/// <summary>
/// The provider's handle for one native item subtree that was projected.
/// </summary>
public interface IProjectionItemGateway
{
    /// <summary>
    /// False when the gateway cannot reach its store.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>One projected item, or null when absent.</summary>
    ProjectionItemNode? Get(Guid id);

    /// <summary>
    /// Every projected item below the subtree root.
    /// </summary>
    IReadOnlyList<ProjectionItemNode> Descendants(Guid rootId);

    /// <summary>
    /// True when an item id is also owned by the SQL store.
    /// </summary>
    bool IsSqlOwned(Guid id);

    /// <summary>Exports what the projection holds for an item.</summary>
    ProjectionItemExport Export(Guid id);

    /// <summary>
    /// Removes what is left of the projection, only when it still equals
    /// <paramref name="expected"/>. True when something changed.
    /// </summary>
    bool Delete(ProjectionItemExport expected);

    /// <summary>
    /// Reverses <see cref="Delete"/> by writing the exported data back.
    /// </summary>
    void Restore(ProjectionItemExport export);
}

/// <summary>
/// How far the retirement of projected items has come.
/// </summary>
public enum ProjectionRetirementPhase
{
    /// <summary>Nothing has been started.</summary>
    NotStarted,
    /// <summary>Nothing to clean.</summary>
    NotRequired,
    /// <summary>The subtree passed the preflight.</summary>
    PreflightDone,
    /// <summary>Deletion in progress; a retry may follow this.</summary>
    CleanupInProgress,
    /// <summary>
    /// Retirement finished; the projection is gone.
    /// </summary>
    Completed,
    /// <summary>The projection was restored.</summary>
    Restored,
    /// <summary>A retired built-in footprint sits in SQL; its retirement is still to run.</summary>
    BootstrapPending,
    /// <summary>Retirement stopped and will not go on by itself.</summary>
    Failed,
}
