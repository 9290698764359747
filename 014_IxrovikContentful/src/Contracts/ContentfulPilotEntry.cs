using Ixrovik.Content;
using Ixrovik.Contentful.Cda;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// One entry of a Contentful listing, reduced to the columns the read model can list.
/// </summary>
/// <param name="ItemId">The item's correlation id (CTC.58c3).</param>
/// <param name="EntrySysId">The Contentful entry's sys id.</param>
/// <param name="ContentType">The entry's content type.</param>
/// <param name="Name">The hosting name, entry slug — empty with no field (CTC.e127).</param>
/// <param name="HasChildren">Whether references under the item's children association resolve in any locale (CTC.a9b0).</param>
/// <param name="Place">The item's place from the localized <c>ixrovik_estimatedPath</c> — canonical <c>/</c>-joined path, or an item name under the parent given beside it (CTC.2ed6).</param>
/// <param name="ParentId">The parent's correlation id from the <c>ixrovik_parentId</c> column, absent for root-level entries (CTC.2ed6).</param>
/// <param name="CreatedUtc">The CMA <c>sys.createdAt</c> instant.</param>
/// <param name="UpdatedUtc">The CMA <c>sys.updatedAt</c> instant.</param>
/// <param name="ChildrenAnswer">The children answer on a local page; the managed read tells the truth from the master path and the provider's own answer checks (CTC.2047).</param>
/// <param name="PlaceIsAddress">Whether <see cref="Place"/> is a canonical address rather than a name under the given parent (CTC.2ed6).</param>
/// <param name="OwnerId">The owning person's correlation id from the <c>ixrovik_ownerId</c> column, resolved from that person's UUID-carrying projection (CTC.2ed6).</param>
/// <param name="Publication">The CMA <c>sys.publishedVersion</c> state (#ct-nr4m).</param>
/// <param name="Unplaced">An unplaced entry of an unmigrated content type — no canonical place, no parent column; the managed read fills the placed mirror's row, the provider lists it at a bare name (CTC.2ed6).</param>
public sealed record ContentfulPilotEntry(Guid ItemId, string EntrySysId, CdaContentType ContentType,
    string Name = "", bool HasChildren = false, string? Place = null, Guid? ParentId = null,
    DateTimeOffset? CreatedUtc = null, DateTimeOffset? UpdatedUtc = null,
    ContentHasChildren? ChildrenAnswer = null, bool PlaceIsAddress = true, Guid? OwnerId = null,
    ContentPublishState Publication = ContentPublishState.Unknown, bool Unplaced = false)
{
    /// <summary>The children answer: the carried answer, else the boolean.</summary>
    public ContentHasChildren Children =>
        ChildrenAnswer ?? (HasChildren ? ContentHasChildren.Some : ContentHasChildren.None);

    /// <summary>The parent in the REQUESTER's tree, CTC.e4c3: the entry's own parent, else the
    /// migration root; an unplaced last entry sits at the delivery document's root — no parent.</summary>
    public Guid? ParentIn(Guid? contentRootId) => ParentId ?? (Unplaced ? null : contentRootId);
}
