using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.DynamicRenderings;

/// <summary>
/// Page-managed dynamic-rendering capability for one content store. Expected
/// carrier: an extension held by that store's native Content facade
/// (design/turn-extensibility.md §5.4) — which store, and which functions the
/// caller may ask it to perform, is that store's permission boundary.
/// </summary>
public interface IDynamicRenderingsExtension : IContentExtension
{
    /// <summary>
    /// Field types handled by this extension.
    /// </summary>
    IReadOnlyList<string> FieldTypes { get; }

    /// <summary>Component content under a page: persisted component discovery.</summary>
    DynamicRenderingTenant TenantOf(ContentRef item);

    /// <summary>Active approval state for one rendering, changed by <see cref="Approve"/> and <see cref="Revoke"/>.</summary>
    DynamicRenderingState StateOf(ContentRef rendering);

    /// <summary>
    /// Theme state is read per tenant; rendering state per rendering.
    /// </summary>
    DynamicRenderingState ThemeOf(DynamicRenderingTenant tenant);

    DynamicRenderingSource SourceOf(ContentRef rendering);

    /// <summary>
    /// Approval is bound to a source hash, so a changed source no longer matches the approved hash.
    /// </summary>
    DynamicRenderingApprovalOutcome Approve(ContentRef rendering, string hash);

    /// <summary>
    /// Revoking clears the active approval.
    /// </summary>
    DynamicRenderingApprovalOutcome Revoke(ContentRef rendering);

    /// <summary>Address whose rendered output represents a persisted page; null when this store
    /// holds no dynamic-rendering model or the reference names no page.</summary>
    DynamicRenderingPreviewTarget? PreviewTargetOf(ContentRef page);

    /// <summary>Renderings this store says a publish of the reference must carry even when the
    /// native publish cascade does not reach them (design/turn-extensibility.md §14.7's inversion —
    /// the caller consults the altered store). Empty when the store decides no more than its own
    /// publish cascade.</summary>
    IReadOnlyList<ContentRef> PublishRelatedItems(ContentRef renderedItem);

    /// <summary>Renderings under a page, each with its approved/current source hashes: one
    /// persisted listing plus one source read per rendering.</summary>
    DynamicRenderingListing List(ContentRef page);

    /// <summary>Presentation detail assembled when presentation wants it: definition-kind detection
    /// plus the rendering's model fields plus page.</summary>
    DynamicRenderingDetail Read(ContentRef renderingOrComponentType);

    /// <summary>
    /// Creates a rendering under a page on behalf of the caller.
    /// </summary>
    Task<DynamicRenderingCreateOutcome> CreateAsync(
        ContentRef page,
        DynamicRenderingCreateRequest request,
        DynamicRenderingCaller caller,
        CancellationToken cancellationToken);

    /// <summary>Fields/source are sequential subset updates, not one transactional model write.</summary>
    Task<DynamicRenderingUpdateOutcome> UpdateAsync(
        ContentRef rendering,
        DynamicRenderingUpdateRequest request,
        DynamicRenderingCaller caller,
        CancellationToken cancellationToken);
}
