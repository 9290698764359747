/*
 * Turns an acknowledged forward add into an undo request, and checks the compound undo result
 * against it. The request constructor first re-runs the forward acknowledgement validation. It
 * then copies the page fence, component identity, rendering definition, own-layer preimage and
 * child coordinate it needs to delete the component and the created child. The result constructor
 * accepts a leaf delete only if it targets this page and child and restores the exact preimage.
 */
using Ixrovik.Content;
using Ixrovik.Content.Layout;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Typed provenance required to compensate a forward component add by its opaque own-layer preimage.
/// </summary>
public sealed class ComponentDatasourceAddUndoRequest
{
    /// <summary>
    /// Optional fences override the revisions captured at forward time. When blank, the page and
    /// child revisions come from the forward receipts.
    /// </summary>
    public ComponentDatasourceAddUndoRequest(
        ComponentDatasourceAddRequest forwardRequest,
        ComponentDatasourceLayoutReceipt forwardLayout,
        ComponentDatasourceCreationReceipt forwardCreation,
        string? pageFence = null,
        string? childFence = null)
    {
        if (forwardRequest is null) throw new ArgumentNullException(nameof(forwardRequest));
        if (forwardLayout is null) throw new ArgumentNullException(nameof(forwardLayout));
        if (forwardCreation is null) throw new ArgumentNullException(nameof(forwardCreation));
        // The returned outcome is discarded. The call runs only so that any receipt mismatch with
        // the forward request throws here.
        ComponentDatasourceAddOutcome.Acknowledged(forwardRequest, forwardLayout, forwardCreation);
        if (!forwardLayout.PreviousLayoutHasDefinition.HasValue)
        {
            // Opaque preimages remain restoration authority, but only typed own-layer provenance
            // proves that a leaf delete can restore the inherited fallback rather than a definition.
            throw new ContentWriteUnavailableException("The forward acknowledgement did not capture typed own-layer provenance.", null);
        }
        ComponentLayoutWriteResult pageLayout = forwardLayout.Layout;
        var forwardComponent = pageLayout.After ?? throw new ArgumentException("The forward acknowledgement has no created component.", nameof(forwardLayout));
        // The component id must parse as a non-empty Guid, which is stricter than forward
        // acknowledgement, where any non-blank id passes.
        if (string.IsNullOrWhiteSpace(forwardComponent.Id) || !Guid.TryParse(forwardComponent.Id, out var componentIdentity) || componentIdentity == Guid.Empty) throw new ArgumentException("The forward component identity is invalid.", nameof(forwardLayout));
        // All three parts are dereferenced or copied below, so a missing part stops construction
        // before any field is set.
        if (forwardComponent.RenderingDefinition is null || forwardComponent.RenderingItem is null || forwardComponent.DataSourceItem is null) throw new ArgumentException("The forward component provenance is incomplete.", nameof(forwardLayout));

        PageCoordinate = forwardRequest.PageCoordinate;
        Kind = forwardRequest.Kind;
        ExpectedPageRevision = string.IsNullOrWhiteSpace(pageFence) ? pageLayout.Receipt.Revision : pageFence;
        ComponentId = forwardComponent.Id;
        ComponentTypeId = forwardRequest.ComponentTypeId;
        // Missing rendering values are stored as empty strings, so the string properties are never
        // null.
        Placeholder = forwardComponent.Placeholder ?? string.Empty;
        RawDatasource = forwardComponent.RenderingDefinition.Datasource ?? string.Empty;
        Parameters = forwardComponent.RenderingDefinition.Parameters ?? string.Empty;
        RulesXml = forwardComponent.RenderingDefinition.RulesXml ?? string.Empty;
        // Forward acknowledgement has already rejected a blank payload, so the null-forgiving
        // operator holds here.
        OwnLayerPreimage = pageLayout.PreviousLayoutPayload!;
        // The HasValue check above makes this Value read safe.
        PreviousLayoutHasDefinition = forwardLayout.PreviousLayoutHasDefinition!.Value;
        ChildCoordinate = forwardCreation.Creation.CreatedCoordinate!;
        ExpectedChildRevision = string.IsNullOrWhiteSpace(childFence) ? forwardCreation.Creation.ExpectedRevision : childFence;
        ParentCoordinate = forwardCreation.ParentReceipt.Coordinate;
        ParentValidatedRevision = forwardCreation.ParentReceipt.ValidatedRevision;
        TemplateId = forwardCreation.TemplateId;
        Name = forwardCreation.Name;
        Guarantee = forwardLayout.Guarantee;
    }

    public ContentEditCoordinate PageCoordinate { get; }
    public LayoutKind Kind { get; }
    public string ExpectedPageRevision { get; }
    public string ComponentId { get; }
    public Guid ComponentTypeId { get; }
    public string Placeholder { get; }
    public string RawDatasource { get; }
    public string Parameters { get; }
    public string RulesXml { get; }
    public string OwnLayerPreimage { get; }
    public bool PreviousLayoutHasDefinition { get; }
    public ContentEditCoordinate ChildCoordinate { get; }
    public string ExpectedChildRevision { get; }
    public ContentEditCoordinate ParentCoordinate { get; }
    public string ParentValidatedRevision { get; }
    public Guid TemplateId { get; }
    public string Name { get; }
    public ContentWriteGuarantee? Guarantee { get; }
}

/// <summary>
/// Typed composite acknowledgement for page delete followed by child delete. No transactional guarantee is implied.
/// </summary>
public sealed class ComponentDatasourceAddUndoResult
{
    /// <summary>
    /// Accepts a leaf delete result only if it matches this undo request, and exposes its parts as
    /// typed members.
    /// </summary>
    public ComponentDatasourceAddUndoResult(ComponentDatasourceAddUndoRequest request, ContentLayoutLeafDeleteResult result)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (result is null) throw new ArgumentNullException(nameof(result));
        // The page write must target the same page and be a live non-deleted revision. Exactly one
        // datasource delete must have removed the child coordinate. The restored layer must match
        // page, kind, preimage text and definition flag. The guarantee is compared only when the
        // forward add recorded one.
        if (!result.PageReceipt.Coordinate.Equals(request.PageCoordinate) || result.PageReceipt.Deleted || string.IsNullOrWhiteSpace(result.PageReceipt.Revision) || result.DatasourceDeletes.Count != 1 || !result.DatasourceDeletes[0].WriteReceipt.Coordinate.Equals(request.ChildCoordinate) || !result.DatasourceDeletes[0].WriteReceipt.Deleted || result.RestoredOwnLayer is null || !result.RestoredOwnLayer.Coordinate.Equals(request.PageCoordinate) || result.RestoredOwnLayer.Kind != request.Kind || !string.Equals(result.RestoredOwnLayer.OpaquePreimage, request.OwnLayerPreimage, StringComparison.Ordinal) || result.RestoredOwnLayer.HasDefinition != request.PreviousLayoutHasDefinition || (request.Guarantee.HasValue && request.Guarantee.Value != result.Guarantee))
            throw new ArgumentException("The compound undo acknowledgement belongs to another forward add.", nameof(result));
        PageReceipt = result.PageReceipt;
        DatasourceDeleteReceipt = result.DatasourceDeletes[0];
        RestoredLayer = result.RestoredOwnLayer;
        Guarantee = result.Guarantee;
    }

    public ContentConditionalWriteReceipt PageReceipt { get; }
    public ContentConditionalDeleteReceipt DatasourceDeleteReceipt { get; }
    public ContentLayoutOwnLayerPreimage RestoredLayer { get; }
    public ContentWriteGuarantee Guarantee { get; }
}
