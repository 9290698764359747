/*
 * Holds the caller's side of a component-plus-datasource add: the datasource creation participant,
 * the page-level request, and the receipts that prove the parent was fenced and the child was
 * created. The constructors reject inexact versions, blank revisions and cross-store or
 * self-referencing identities before any provider runs. The add outcome later compares its
 * receipts against these stored values, so each property here acts as an expectation rather than a
 * hint.
 */
using Ixrovik.Content;
using Ixrovik.Content.Layout.Model;
using Ixrovik.Providers;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Datasource participant exactness requested by the caller.
/// </summary>
public sealed class ComponentDatasourceCreateParticipant
{
    /// <summary>
    /// Wraps a creation request together with the parent revision the caller expects when the
    /// create happens.
    /// </summary>
    public ComponentDatasourceCreateParticipant(ContentTemplateRootCreateRequest creation,
        string parentExpectedRevision, bool unversionedStore = false)
    {
        Creation = creation ?? throw new ArgumentNullException(nameof(creation));
        // The parent coordinate must carry an exact version. What counts as exact depends on
        // whether the store is unversioned, and ContentStoreVersioning supplies both the check and
        // the error text.
        if (!ContentStoreVersioning.IsExactVersion(creation.Parent, unversionedStore))
            throw new ArgumentException(
                ContentStoreVersioning.ExactVersionRule(unversionedStore, "parent"), nameof(creation));
        // An item cannot be created as its own parent.
        if (creation.ItemId == creation.Parent.Item.ItemId)
            throw new ArgumentException("The created datasource must differ from its parent.", nameof(creation));
        if (string.IsNullOrWhiteSpace(parentExpectedRevision))
            throw new ContentRevisionRequiredException();
        ParentExpectedRevision = parentExpectedRevision;
        UnversionedStore = unversionedStore;
    }

    public ContentTemplateRootCreateRequest Creation { get; }
    public string ParentExpectedRevision { get; }
    public bool UnversionedStore { get; }
    /// <summary>
    /// Derived on each read from the store mode. Acknowledgements compare the created coordinate's
    /// version against this value.
    /// </summary>
    public int CreatedVersion => ContentStoreVersioning.CreatedVersion(UnversionedStore);
}

/// <summary>
/// One exact page/layout coordinate plus one atomic datasource-create participant.
/// </summary>
public sealed class ComponentDatasourceAddRequest
{
    /// <summary>
    /// Validation order matters: the datasource is null-checked before its UnversionedStore flag is
    /// used to judge the page version.
    /// </summary>
    public ComponentDatasourceAddRequest(
        ContentEditCoordinate pageCoordinate,
        LayoutKind kind,
        string expectedPageRevision,
        Guid componentTypeId,
        string? componentId,
        string placeholder,
        int index,
        ComponentDatasourceCreateParticipant datasource)
    {
        PageCoordinate = pageCoordinate ?? throw new ArgumentNullException(nameof(pageCoordinate));
        Datasource = datasource ?? throw new ArgumentNullException(nameof(datasource));
        if (!ContentStoreVersioning.IsExactVersion(pageCoordinate, datasource.UnversionedStore))
            throw new ArgumentException(
                ContentStoreVersioning.ExactVersionRule(datasource.UnversionedStore, "page"),
                nameof(pageCoordinate));
        if (string.IsNullOrWhiteSpace(expectedPageRevision))
        {
            // Component layout reads are diagnostic. A caller must fence the
            // page layer before asking a provider to compose another layer.
            throw new ContentRevisionRequiredException();
        }
        // The rendering type is required because acknowledgement compares it with the created
        // component's rendering item id.
        if (componentTypeId == Guid.Empty)
            throw new ArgumentException("A component type identity is required.", nameof(componentTypeId));
        if (componentId is not null && string.IsNullOrWhiteSpace(componentId))
            throw new ArgumentException("A supplied component identity cannot be blank.", nameof(componentId));
        if (string.IsNullOrWhiteSpace(placeholder))
            throw new ArgumentException("An exact placeholder is required.", nameof(placeholder));
        // No upper bound is checked here. A larger index is accepted and later expected to clamp
        // to the last placeholder position.
        if (index is < 0)
            throw new ArgumentOutOfRangeException(nameof(index));
        // Page and datasource must share one store, and acknowledgement checks each component
        // reference against these stores.
        if (!string.Equals(pageCoordinate.Item.StoreId, datasource.Creation.Parent.Item.StoreId, StringComparison.Ordinal))
            throw new ArgumentException("The page and datasource parent must belong to the same store.",
                nameof(datasource));
        if (pageCoordinate.Item.ItemId == datasource.Creation.ItemId)
            throw new ArgumentException("The created datasource must differ from the page.", nameof(datasource));
        // The page may also be the datasource parent, but then both coordinates must be equal, so
        // language or version cannot differ between them.
        if (pageCoordinate.Item.ItemId == datasource.Creation.Parent.Item.ItemId &&
            !pageCoordinate.Equals(datasource.Creation.Parent))
            throw new ArgumentException(
                "When the page is the datasource parent, both coordinates must be exact.", nameof(datasource));

        Kind = kind;
        ExpectedPageRevision = expectedPageRevision;
        ComponentTypeId = componentTypeId;
        ComponentId = componentId;
        Placeholder = placeholder;
        Index = index;
    }

    public ContentEditCoordinate PageCoordinate { get; }
    public LayoutKind Kind { get; }
    public string ExpectedPageRevision { get; }
    public Guid ComponentTypeId { get; }
    public string? ComponentId { get; }
    public string Placeholder { get; }
    public int Index { get; }
    public ComponentDatasourceCreateParticipant Datasource { get; }
    /// <summary>
    /// Reflects the datasource participant, so the page and datasource always use one versioning
    /// mode.
    /// </summary>
    public bool UnversionedStore => Datasource.UnversionedStore;
}

/// <summary>Post-validation fence for the declared parent item in the exact creation language/version.</summary>
public sealed class ComponentDatasourceParentReceipt
{
    /// <summary>
    /// Records the parent coordinate and the revision it was validated at. The add outcome requires
    /// this revision to equal the caller's expected parent revision.
    /// </summary>
    public ComponentDatasourceParentReceipt(ContentEditCoordinate coordinate, string validatedRevision)
    {
        Coordinate = coordinate ?? throw new ArgumentNullException(nameof(coordinate));
        if (string.IsNullOrWhiteSpace(validatedRevision))
            throw new ContentRevisionRequiredException();
        ValidatedRevision = validatedRevision;
    }

    public ContentEditCoordinate Coordinate { get; }
    public string ValidatedRevision { get; }
}

/// <summary>
/// Acknowledged creation result. The receipt revision names the new child; it
/// never stands in for the parent concurrency revision.
/// </summary>
public sealed class ComponentDatasourceCreationReceipt
{
    public ComponentDatasourceCreationReceipt(
        ContentCreationReceipt creation,
        ComponentDatasourceParentReceipt parentReceipt,
        Guid templateId,
        string name)
    {
        Creation = creation ?? throw new ArgumentNullException(nameof(creation));
        ParentReceipt = parentReceipt ?? throw new ArgumentNullException(nameof(parentReceipt));
        // The parent fence must name the same coordinate as the creation's parent, or the two
        // receipts describe different items.
        if (!parentReceipt.Coordinate.Equals(creation.ParentCoordinate))
            throw new ArgumentException("The parent receipt does not match the creation receipt.", nameof(parentReceipt));
        if (templateId == Guid.Empty)
            throw new ArgumentException("The created template identity is required.", nameof(templateId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("The created item name is required.", nameof(name));
        TemplateId = templateId;
        Name = name;
    }

    public ContentCreationReceipt Creation { get; }
    public ComponentDatasourceParentReceipt ParentReceipt { get; }
    public Guid TemplateId { get; }
    public string Name { get; }
}
