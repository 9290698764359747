using Ixrovik.Umbraco.Management;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// Target-correlated facts about one write transaction.
/// </summary>
/// <param name="Document">The current document on which the operation was validated.</param>
/// <param name="Block">The block-local coordinate when fields are not document properties.</param>
/// <param name="ViewItem">The item named by the request, which can be a block or an element.</param>
/// <param name="Type">The materialized source type.</param>
internal sealed record UmbracoWriteTarget(
    UmbracoItem Document,
    UmbracoBlockPlace? Block,
    UmbracoItem ViewItem,
    UmbracoTypeInfo Type)
{
    /// <summary>
    /// The immutable document identifier.
    /// </summary>
    public Guid DocumentId => Document.Id;

    /// <summary>
    /// The document's current revision.
    /// </summary>
    public long Revision => Document.Snapshot!.Revision!.Value;
}

/// <summary>
/// One accepted field change.
/// </summary>
/// <param name="Name">The request-local field name.</param>
/// <param name="FieldId">The stable field identity.</param>
/// <param name="Before">The state before the transaction.</param>
/// <param name="After">The state written at the target coordinate.</param>
internal sealed record UmbracoFieldWrite(
    string Name,
    Guid FieldId,
    string Before,
    string After);

/// <summary>
/// The accepted patch plus the facts committed with it.
/// </summary>
/// <param name="Operations">The patch operations to send.</param>
/// <param name="Writes">The accepted field changes.</param>
internal sealed record UmbracoWritePlan(
    IReadOnlyList<UmbracoPatchOperation> Operations,
    IReadOnlyList<UmbracoFieldWrite> Writes);
