/*
 * Declares four single-method async provider contracts: adding a component with a new datasource,
 * preparing its intent metadata, undoing the add, and removing components together with datasource
 * leaves. Because each is its own interface with an optional cancellation token, an implementation
 * can provide any subset.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Acknowledged is member zero, so an unset outcome kind reads as acknowledged.
/// </summary>
public enum ComponentDatasourceAddOutcomeKind
{
    Acknowledged,
    RefusedBeforeEffects,
    PartialOrUncertain
}

public interface IComponentDatasourceAddUndoProvider
{
    Task<ComponentDatasourceAddUndoResult> UndoComponentDatasourceAddAsync(ComponentDatasourceAddUndoRequest request, CancellationToken cancellationToken = default);
}

public interface IComponentDatasourceCreateProvider
{
    Task<ComponentDatasourceAddOutcome> AddComponentAndCreateDatasourceAsync(ComponentDatasourceAddRequest request, CancellationToken cancellationToken = default);
}

public interface IComponentDatasourceIntentMetadataProvider
{
    Task<ComponentDatasourceIntentMetadata> PrepareDatasourceIntentAsync(ComponentDatasourceIntentMetadataRequest request, CancellationToken cancellationToken = default);
}

public interface IComponentDatasourceLeafDeleteProvider
{
    /// <summary>
    /// The page edit is guarded by an expected page revision string, and each datasource deletion
    /// carries its own expectation record.
    /// </summary>
    Task<ComponentLayoutLeafDeleteResult> RemoveComponentsAndDeleteDatasourceLeavesAsync(
        ContentEditCoordinate pageCoordinate,
        LayoutKind kind,
        string expectedPageRevision,
        IReadOnlyList<string> componentIds,
        IReadOnlyList<ComponentDatasourceDeleteExpectation> datasourceDeletes,
        CancellationToken cancellationToken = default);
}
