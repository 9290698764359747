/*
 * Captures a component add intent before any target is adapted, then binds it to a page revision
 * and datasource creation metadata. The request constructor checks that page and parent
 * coordinates are exact, in the same store, and distinct from the chosen datasource id. It also
 * rejects placeholder or name text that has surrounding whitespace or NUL characters. The bound
 * metadata type then requires the datasource metadata's request to agree with every matching field
 * of the intent.
 */
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Providers;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Complete exact intent for component provenance before caller-supplied
/// target adaptation. The layout and datasource parent remain independent
/// coordinates so a caller cannot replace one language/version with another.
/// </summary>
public sealed class ComponentDatasourceIntentMetadataRequest
{
    /// <summary>
    /// Page and datasource parent are passed as separate coordinates, and both must pass the
    /// exact-version rule for the same store mode.
    /// </summary>
    public ComponentDatasourceIntentMetadataRequest(
        ContentEditCoordinate pageCoordinate,
        LayoutKind kind,
        Guid componentTypeId,
        string placeholder,
        ContentEditCoordinate parentCoordinate,
        Guid datasourceItemId,
        string datasourceName,
        bool unversionedStore = false)
    {
        PageCoordinate = pageCoordinate ?? throw new ArgumentNullException(nameof(pageCoordinate));
        ParentCoordinate = parentCoordinate ?? throw new ArgumentNullException(nameof(parentCoordinate));
        if (!ContentStoreVersioning.IsExactVersion(pageCoordinate, unversionedStore))
            throw new ArgumentException(
                ContentStoreVersioning.ExactVersionRule(unversionedStore, "page"), nameof(pageCoordinate));
        if (!ContentStoreVersioning.IsExactVersion(parentCoordinate, unversionedStore))
            throw new ArgumentException(
                ContentStoreVersioning.ExactVersionRule(unversionedStore, "datasource parent"),
                nameof(parentCoordinate));
        // Only the store must match. The parent may be a different item from the page.
        if (!string.Equals(pageCoordinate.Item.StoreId, parentCoordinate.Item.StoreId, StringComparison.Ordinal))
            throw new ArgumentException(
                "The page and datasource parent must belong to the same exact store.",
                nameof(parentCoordinate));
        if (componentTypeId == Guid.Empty)
            throw new ArgumentException("A rendering identity is required.", nameof(componentTypeId));
        // Surrounding whitespace is rejected rather than trimmed. For example, " main" fails
        // because it differs from its trimmed form.
        if (string.IsNullOrWhiteSpace(placeholder) || !string.Equals(placeholder, placeholder.Trim(), StringComparison.Ordinal) || placeholder.Contains('\0'))
            throw new ArgumentException("An exact placeholder is required.", nameof(placeholder));
        if (datasourceItemId == Guid.Empty)
            throw new ArgumentException("A caller-selected datasource identity is required.", nameof(datasourceItemId));
        // The chosen datasource id cannot reuse the page id or the parent id.
        if (datasourceItemId == pageCoordinate.Item.ItemId || datasourceItemId == parentCoordinate.Item.ItemId)
            throw new ArgumentException("The prospective datasource must differ from the page and its parent.", nameof(datasourceItemId));
        // When the page and parent are one item, the coordinates must be equal, so they cannot
        // differ by language or version.
        if (pageCoordinate.Item.ItemId == parentCoordinate.Item.ItemId && !pageCoordinate.Equals(parentCoordinate))
            throw new ArgumentException("When the page is the datasource parent, both coordinates must be exact.", nameof(parentCoordinate));
        // Names follow the same rule as placeholders: non-blank, untrimmed, and free of NUL.
        if (string.IsNullOrWhiteSpace(datasourceName) || !string.Equals(datasourceName, datasourceName.Trim(), StringComparison.Ordinal) || datasourceName.Contains('\0'))
            throw new ArgumentException("An exact datasource name is required.", nameof(datasourceName));
        Kind = kind;
        ComponentTypeId = componentTypeId;
        Placeholder = placeholder;
        DatasourceItemId = datasourceItemId;
        DatasourceName = datasourceName;
        UnversionedStore = unversionedStore;
    }

    public ContentEditCoordinate PageCoordinate { get; }
    public LayoutKind Kind { get; }
    public Guid ComponentTypeId { get; }
    public string Placeholder { get; }
    public ContentEditCoordinate ParentCoordinate { get; }
    public Guid DatasourceItemId { get; }
    public string DatasourceName { get; }
    public bool UnversionedStore { get; }
}

/// <summary>Fully bound intent with its page fence and matching datasource metadata.</summary>
public sealed class ComponentDatasourceIntentMetadata
{
    /// <summary>
    /// Binds the intent to a page revision and to datasource metadata whose request must describe
    /// the same datasource.
    /// </summary>
    public ComponentDatasourceIntentMetadata(
        ComponentDatasourceIntentMetadataRequest request,
        string pageExpectedRevision,
        ContentTemplateRootCreateMetadata datasource)
    {
        Request = request ?? throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(pageExpectedRevision)) throw new ContentRevisionRequiredException();
        Datasource = datasource ?? throw new ArgumentNullException(nameof(datasource));
        var datasourceRequest = datasource.Request;
        // Parent, store mode, item id and name must equal the intent's values, and the parent's
        // store must be the page's store.
        if (!datasourceRequest.Parent.Equals(request.ParentCoordinate) ||
            datasourceRequest.UnversionedStore != request.UnversionedStore ||
            datasourceRequest.ItemId != request.DatasourceItemId ||
            !string.Equals(datasourceRequest.Name, request.DatasourceName, StringComparison.Ordinal) ||
            !string.Equals(datasourceRequest.Parent.Item.StoreId, request.PageCoordinate.Item.StoreId, StringComparison.Ordinal))
            throw new ArgumentException("Datasource metadata does not match the selected component intent.", nameof(datasource));
        PageExpectedRevision = pageExpectedRevision;
    }

    public ComponentDatasourceIntentMetadataRequest Request { get; }
    public string PageExpectedRevision { get; }
    public ContentTemplateRootCreateMetadata Datasource { get; }
}
