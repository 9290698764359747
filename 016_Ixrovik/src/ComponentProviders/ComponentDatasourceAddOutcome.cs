/*
 * Defines the result types for adding a component that references a newly created datasource item.
 * A caller gets one of three outcomes through the factory methods: acknowledged, refused before
 * any change, or partial/uncertain. The acknowledged path checks the layout receipt and the
 * creation receipt against the original request field by field, so the outcome cannot carry
 * receipts from another operation. The layout receipt also records where the component landed in
 * its placeholder, whether the previous own layer had a definition, and an optional write
 * guarantee. The undo request later relies on these values.
 */
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Operations;
using Ixrovik.Providers;

namespace Ixrovik.ComponentProviders;

/// <summary>Layout write result with exact placeholder observation and guarantee.</summary>
public sealed class ComponentDatasourceLayoutReceipt
{
    /// <summary>
    /// Records no own-layer provenance and no guarantee, so a receipt built this way cannot later
    /// seed an undo request.
    /// </summary>
    public ComponentDatasourceLayoutReceipt(
        ComponentLayoutWriteResult layout,
        int finalPlaceholderIndex,
        int finalPlaceholderCount)
        : this(layout, finalPlaceholderIndex, finalPlaceholderCount, null, null)
    {
    }

    /// <summary>
    /// Records own-layer provenance but leaves the guarantee null.
    /// </summary>
    public ComponentDatasourceLayoutReceipt(
        ComponentLayoutWriteResult layout,
        int finalPlaceholderIndex,
        int finalPlaceholderCount,
        bool previousLayoutHasDefinition)
        : this(layout, finalPlaceholderIndex, finalPlaceholderCount, previousLayoutHasDefinition, null)
    {
    }

    /// <summary>
    /// The guarantee passes through ContentWriteGuarantees.RequireKnown before the private
    /// constructor stores it.
    /// </summary>
    public ComponentDatasourceLayoutReceipt(
        ComponentLayoutWriteResult layout,
        int finalPlaceholderIndex,
        int finalPlaceholderCount,
        bool previousLayoutHasDefinition,
        ContentWriteGuarantee guarantee)
        : this(layout, finalPlaceholderIndex, finalPlaceholderCount,
            (bool?)previousLayoutHasDefinition, ContentWriteGuarantees.RequireKnown(guarantee))
    {
    }

    /// <summary>
    /// Newtonsoft uses this constructor when deserializing. It applies the same range checks, and
    /// RequireKnown runs again on any guarantee read from JSON.
    /// </summary>
    [JsonConstructor]
    private ComponentDatasourceLayoutReceipt(
        ComponentLayoutWriteResult layout,
        int finalPlaceholderIndex,
        int finalPlaceholderCount,
        bool? previousLayoutHasDefinition,
        ContentWriteGuarantee? guarantee = null)
    {
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        // A placeholder that holds the new component has at least one entry, so a count of zero or
        // less cannot describe a completed add.
        if (finalPlaceholderCount <= 0) throw new ArgumentOutOfRangeException(nameof(finalPlaceholderCount));
        // The index must lie in [0, count). For example, a count of 3 allows only 0, 1 or 2.
        if (finalPlaceholderIndex < 0 || finalPlaceholderIndex >= finalPlaceholderCount) throw new ArgumentOutOfRangeException(nameof(finalPlaceholderIndex));
        FinalPlaceholderIndex = finalPlaceholderIndex;
        FinalPlaceholderCount = finalPlaceholderCount;
        PreviousLayoutHasDefinition = previousLayoutHasDefinition;
        Guarantee = guarantee is null ? null : ContentWriteGuarantees.RequireKnown(guarantee.Value);
    }

    public ComponentLayoutWriteResult Layout { get; }
    public int FinalPlaceholderIndex { get; }
    public int FinalPlaceholderCount { get; }
    /// <summary>Null when the own layer was not captured with typed provenance.</summary>
    public bool? PreviousLayoutHasDefinition { get; }
    public ContentWriteGuarantee? Guarantee { get; }
}

/// <summary>Caller/input rejection produced before component provider mutation.</summary>
public sealed class ComponentDatasourceAddRefusal
{
    public ComponentDatasourceAddRefusal(ContentOperationRefusalReason reason, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("A refusal reason is required.", nameof(message));
        Reason = reason;
        Message = message;
    }

    public ContentOperationRefusalReason Reason { get; }
    public string Message { get; }
}

/// <summary>Exact unresolved evidence after a lower add may have started.</summary>
public sealed class ComponentDatasourceAddPartialEvidence
{
    public ComponentDatasourceAddPartialEvidence(
        string reason,
        ContentCreationPartialEvidence? creationEvidence = null,
        ContentConditionalWriteReceipt? pageReceipt = null)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("An uncertainty reason is required.", nameof(reason));
        Reason = reason;
        CreationEvidence = creationEvidence;
        PageReceipt = pageReceipt;
    }

    public string Reason { get; }
    public ContentCreationPartialEvidence? CreationEvidence { get; }
    public ContentConditionalWriteReceipt? PageReceipt { get; }
}

/// <summary>
/// Explicit add outcome. Only <see cref="Acknowledged"/> contains a complete
/// acknowledgement; partial and uncertain results never authorize rollback.
/// </summary>
public sealed class ComponentDatasourceAddOutcome
{
    /// <summary>
    /// Kind decides which of the nullable members are filled. Acknowledged fills Layout and
    /// Creation, RefusedBeforeEffects fills Refusal, and PartialOrUncertain fills PartialEvidence.
    /// </summary>
    private ComponentDatasourceAddOutcome(
        ComponentDatasourceAddOutcomeKind kind,
        ComponentDatasourceLayoutReceipt? layout, ComponentDatasourceCreationReceipt? creation,
        ComponentDatasourceAddRefusal? refusal, ComponentDatasourceAddPartialEvidence? partialEvidence,
        string? undoUnavailableReason = null)
    {
        Kind = kind;
        Layout = layout;
        Creation = creation;
        Refusal = refusal;
        PartialEvidence = partialEvidence;
        UndoUnavailableReason = undoUnavailableReason;
    }

    public ComponentDatasourceAddOutcomeKind Kind { get; }
    public bool IsAcknowledged => Kind is ComponentDatasourceAddOutcomeKind.Acknowledged;
    public ComponentDatasourceLayoutReceipt? Layout { get; }
    public ComponentDatasourceCreationReceipt? Creation { get; }
    public ComponentDatasourceAddRefusal? Refusal { get; }
    public ComponentDatasourceAddPartialEvidence? PartialEvidence { get; }
    public string? UndoUnavailableReason { get; }

    /// <summary>
    /// Builds the only outcome that carries both receipts. Any mismatch with the request throws
    /// instead of returning an outcome.
    /// </summary>
    public static ComponentDatasourceAddOutcome Acknowledged(
        ComponentDatasourceAddRequest request,
        ComponentDatasourceLayoutReceipt layout, ComponentDatasourceCreationReceipt creation,
        string? undoUnavailableReason = null)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (layout is null) throw new ArgumentNullException(nameof(layout));
        if (creation is null) throw new ArgumentNullException(nameof(creation));
        // Null means no reason is given. A supplied reason that is empty or only whitespace is
        // rejected.
        if (undoUnavailableReason is not null && string.IsNullOrWhiteSpace(undoUnavailableReason))
            throw new ArgumentException("An undo-unavailable reason cannot be blank.", nameof(undoUnavailableReason));
        // Runs after the null checks because the validation dereferences all three arguments.
        ValidateAcknowledgement(request, layout, creation);
        return new ComponentDatasourceAddOutcome(ComponentDatasourceAddOutcomeKind.Acknowledged,
            layout, creation, null, null, undoUnavailableReason);
    }

    /// <summary>
    /// Takes no request and carries no receipts or evidence, only the reason and message, which the
    /// refusal constructor requires to be non-blank.
    /// </summary>
    public static ComponentDatasourceAddOutcome RefusedBeforeEffects(
        ContentOperationRefusalReason reason, string message) =>
        new(ComponentDatasourceAddOutcomeKind.RefusedBeforeEffects, null, null,
            new ComponentDatasourceAddRefusal(reason, message), null);

    /// <summary>
    /// Evidence is optional, but any evidence supplied must belong to this request's page and
    /// datasource participant, or the method throws.
    /// </summary>
    public static ComponentDatasourceAddOutcome PartialOrUncertain(
        ComponentDatasourceAddRequest request, string reason,
        ContentCreationPartialEvidence? creationEvidence = null,
        ContentConditionalWriteReceipt? pageReceipt = null)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Page evidence must name the exact page coordinate and must not be a delete receipt.
        if (pageReceipt is not null && (!pageReceipt.Coordinate.Equals(request.PageCoordinate) || pageReceipt.Deleted))
            throw new ArgumentException("Partial page evidence belongs to another participant.", nameof(pageReceipt));
        if (creationEvidence is not null)
        {
            var participant = request.Datasource.Creation;
            // The parent must match exactly. A created coordinate is optional, but when present it
            // must match the parent's store and locale, the requested item id, and the
            // participant's creation version.
            if (!creationEvidence.ParentCoordinate.Equals(participant.Parent) ||
                (creationEvidence.CreatedCoordinate is not null &&
                 (!string.Equals(creationEvidence.CreatedCoordinate.Item.StoreId, participant.Parent.Item.StoreId, StringComparison.Ordinal) ||
                  creationEvidence.CreatedCoordinate.Item.ItemId != participant.ItemId ||
                  !string.Equals(creationEvidence.CreatedCoordinate.Locale, participant.Parent.Locale, StringComparison.Ordinal) ||
                  creationEvidence.CreatedCoordinate.Version != request.Datasource.CreatedVersion)))
                throw new ArgumentException("Partial creation evidence belongs to another participant.", nameof(creationEvidence));
        }
        return new ComponentDatasourceAddOutcome(
            ComponentDatasourceAddOutcomeKind.PartialOrUncertain, null, null, null,
            new ComponentDatasourceAddPartialEvidence(reason, creationEvidence, pageReceipt));
    }

    /// <summary>
    /// Throws ArgumentException on the first mismatch. It checks the page write first, then the
    /// component projection, then the placeholder position, then the creation receipt, and finally
    /// the link between the component and the created item.
    /// </summary>
    private static void ValidateAcknowledgement(
        ComponentDatasourceAddRequest request,
        ComponentDatasourceLayoutReceipt layoutReceipt,
        ComponentDatasourceCreationReceipt creation)
    {
        var layout = layoutReceipt.Layout;
        // A blank PreviousLayoutPayload is rejected here because the undo request later uses it as
        // the own-layer preimage.
        if (layout.Kind != request.Kind ||
            !layout.Receipt.Coordinate.Equals(request.PageCoordinate) ||
            layout.Receipt.Deleted ||
            string.IsNullOrWhiteSpace(layout.Receipt.Revision) ||
            string.IsNullOrWhiteSpace(layout.PreviousLayoutPayload))
            throw new ArgumentException("The page acknowledgement does not match the exact layout request.", nameof(layout));
        // An add must go from no component to one component. A non-null Before would mean an
        // existing component was replaced.
        if (layout.Before is not null || layout.After is null)
            throw new ArgumentException("A component add must acknowledge exactly one new component.", nameof(layout));
        var component = layout.After;
        // Because && binds tighter than ||, a layout kind is compared only when it has a value.
        // Each item's store is checked only when that store is known. Layout and rendering items
        // must be in the page's store, and the datasource must be in the parent's store.
        if (component.LayoutKind.HasValue && component.LayoutKind.Value != request.Kind ||
            (component.LayoutItem?.StoreId is not null && !string.Equals(component.LayoutItem.StoreId, request.PageCoordinate.Item.StoreId, StringComparison.Ordinal)) ||
            (component.RenderingItem?.StoreId is not null && !string.Equals(component.RenderingItem.StoreId, request.PageCoordinate.Item.StoreId, StringComparison.Ordinal)) ||
            (component.DataSourceItem?.StoreId is not null && !string.Equals(component.DataSourceItem.StoreId, request.Datasource.Creation.Parent.Item.StoreId, StringComparison.Ordinal)))
            throw new ArgumentException("The component projection contradicts its exact store or layout layer.", nameof(layout));
        // A null requested ComponentId lets the provider choose any non-blank id. A supplied id
        // must match exactly.
        if (string.IsNullOrWhiteSpace(component.Id) ||
            (request.ComponentId is not null && !string.Equals(component.Id, request.ComponentId, StringComparison.Ordinal)) ||
            !string.Equals(component.Placeholder, request.Placeholder, StringComparison.Ordinal) ||
            component.RenderingItem is null || component.RenderingItem.Id != request.ComponentTypeId)
            throw new ArgumentException("The acknowledged component does not match the requested rendering.", nameof(layout));
        // An index past the end places the component last. For example, Index 7 with a final count
        // of 3 expects position 2, while Index 1 with a count of 3 expects position 1.
        if (layoutReceipt.FinalPlaceholderIndex != Math.Min(request.Index, layoutReceipt.FinalPlaceholderCount - 1))
            throw new ArgumentException("The acknowledged component is not at the requested placeholder position.", nameof(layoutReceipt));

        var datasource = request.Datasource.Creation;
        var created = creation.Creation.CreatedCoordinate;
        // The parent revision must equal the caller's expected revision. The created coordinate
        // must use the parent's store and locale, the requested item id, and the version that
        // ContentStoreVersioning gives for this store.
        if (!creation.Creation.ParentCoordinate.Equals(datasource.Parent) ||
            !creation.ParentReceipt.Coordinate.Equals(datasource.Parent) ||
            !string.Equals(creation.ParentReceipt.ValidatedRevision, request.Datasource.ParentExpectedRevision, StringComparison.Ordinal) ||
            !string.Equals(created.Item.StoreId, datasource.Parent.Item.StoreId, StringComparison.Ordinal) ||
            created.Item.ItemId != datasource.ItemId ||
            !string.Equals(created.Locale, datasource.Parent.Locale, StringComparison.Ordinal) ||
            created.Version != request.Datasource.CreatedVersion ||
            creation.TemplateId != datasource.TemplateId ||
            !string.Equals(creation.Name, datasource.Name, StringComparison.Ordinal))
            throw new ArgumentException("The creation acknowledgement does not match the requested participant.", nameof(creation));
        var reference = component.DataSourceItem;
        // The layout's datasource reference must describe the created item exactly: its id,
        // language, version, parent id, template and name.
        if (reference is null || reference.Id != created.Item.ItemId ||
            !string.Equals(reference.Language, created.Locale, StringComparison.Ordinal) ||
            reference.Version != created.Version || reference.ParentId != datasource.Parent.Item.ItemId ||
            reference.TemplateId != datasource.TemplateId || !string.Equals(reference.Name, datasource.Name, StringComparison.Ordinal))
            throw new ArgumentException("The acknowledged layout does not reference the created datasource.", nameof(layout));
    }
}
