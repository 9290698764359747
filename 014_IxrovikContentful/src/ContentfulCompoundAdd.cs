using System;
using System.Collections.Generic;
using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// One request for the block-first insert Contentful can name by itself — a
/// block already made and linked. Where the work is both creating and linking
/// (<c>CreateTemplateRoot</c> with a slot), the provider states that as the
/// request it receives and returns the truth it finds.
/// </summary>
internal sealed class ContentfulCompoundAddRequest
{
    public ContentfulCompoundAddRequest(
        ContentEditCoordinate page,
        string expectedPageRevision,
        Guid slotFieldId,
        int index,
        ContentTemplateRootCreateRequest creation,
        string? ownerPageSysId = null,
        ContentCreationReceipt? reuse = null)
    {
        // Reuse is checked before the null checks below, so a reuse paired with a null creation is
        // reported against reuse, not creation.
        if (reuse is not null)
        {
            // A reused block must be the block this request names, filed
            // under the same blocks folder.
            var reusedId = reuse.CreatedCoordinate.Item.ItemId;
            // A mismatched reuse would link one block while a second copy remains, which reuse
            // exists to prevent.
            if (reusedId != creation?.ItemId || !reuse.ParentCoordinate.Equals(creation.Parent))
            {
                throw new ArgumentException(
                    "A reused block is the block this add names, in its blocks folder.",
                    nameof(reuse));
            }
        }

        Reuse = reuse;
        Page = page ?? throw new ArgumentNullException(nameof(page));
        // Every add is revision-fenced; without an expected revision the link could overwrite a
        // page changed meanwhile.
        if (string.IsNullOrWhiteSpace(expectedPageRevision))
        {
            throw new ContentRevisionRequiredException();
        }
        if (slotFieldId == Guid.Empty)
        {
            throw new ArgumentException("An exact slot field identity is required.", nameof(slotFieldId));
        }
        // Zero is the first position; the upper bound depends on the slot's current length and is
        // enforced where the slot is read.
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        Creation = creation ?? throw new ArgumentNullException(nameof(creation));
        // Store names compare ordinally, so stores differing only in case count as different
        // stores.
        if (!string.Equals(
            page.Item.StoreId,
            creation.Parent.Item.StoreId,
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The page and the created block must belong to the same exact store.",
                nameof(creation));
        }
        if (creation.ItemId == page.Item.ItemId)
        {
            throw new ArgumentException(
                "The created block must differ from the page.",
                nameof(creation));
        }
        // Blocks must live in their blocks folder; a block parented to the page itself is refused
        // here.
        if (creation.Parent.Item.ItemId == page.Item.ItemId)
        {
            throw new ArgumentException(
                "Contentful blocks are created in their blocks folder, never under the page entry.",
                nameof(creation));
        }
        ExpectedPageRevision = expectedPageRevision;
        SlotFieldId = slotFieldId;
        Index = index;
        // Blank collapses to absent.
        OwnerPageSysId = string.IsNullOrWhiteSpace(ownerPageSysId) ? null : ownerPageSysId;
    }

    public ContentEditCoordinate Page { get; }
    public string ExpectedPageRevision { get; }
    public Guid SlotFieldId { get; }
    public int Index { get; }
    public ContentTemplateRootCreateRequest Creation { get; }

    /// <summary>
    /// The Contentful entry id of the owner page, when one was supplied;
    /// blank values are treated as absent.
    /// </summary>
    public string? OwnerPageSysId { get; }

    /// <summary>
    /// A block created in an earlier request whose page link stopped, reused
    /// here so that a second copy of the block is not made beside the first.
    /// </summary>
    public ContentCreationReceipt? Reuse { get; }
}

/// <summary>
/// The page as Contentful recorded it when its link stopped on the owner's
/// movement: the revision Contentful now holds for the entry, and what it
/// calls the conflict.
/// </summary>
internal sealed record ContentfulLinkStop(
    string CurrentRevision,
    ContentRevisionConflictKind Kind);

/// <summary>
/// The acknowledged shape of an add: page and creation receipts that match the request, and the
/// slot's state after the link.
/// </summary>
internal sealed class ContentfulCompoundAddResult
{
    public ContentfulCompoundAddResult(
        ContentfulCompoundAddRequest request,
        ContentConditionalWriteReceipt pageReceipt,
        ContentCreationReceipt creationReceipt,
        string slotPreimage,
        int finalIndex,
        int finalCount,
        ContentWriteGuarantee guarantee,
        bool slotsHadDefinition,
        IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell>? after = null)
    {
        // Absent cells become an empty list, so After is never null.
        After = after ?? Array.Empty<ContentfulItemProvider.ContentfulSlotCell>();
        SlotsHadDefinition = slotsHadDefinition;
        Request = request ?? throw new ArgumentNullException(nameof(request));
        PageReceipt = pageReceipt ?? throw new ArgumentNullException(nameof(pageReceipt));
        // A deleted page or a receipt for another coordinate cannot acknowledge a link into this
        // page.
        if (pageReceipt.Deleted || !pageReceipt.Coordinate.Equals(request.Page))
        {
            throw new ArgumentException(
                "The page receipt must acknowledge the exact surviving page.",
                nameof(pageReceipt));
        }
        CreationReceipt = creationReceipt ?? throw new ArgumentNullException(nameof(creationReceipt));
        if (creationReceipt.CreatedCoordinate.Item.ItemId != request.Creation.ItemId
            || !creationReceipt.ParentCoordinate.Equals(request.Creation.Parent))
        {
            throw new ArgumentException(
                "The creation receipt belongs to another participant.",
                nameof(creationReceipt));
        }
        if (string.IsNullOrWhiteSpace(slotPreimage))
        {
            throw new ArgumentException(
                "The exact slot preimage is required.", nameof(slotPreimage));
        }
        // After a successful add the slot holds at least the new block, so FinalIndex must lie in
        // 0..FinalCount-1; for example one cell gives index 0, count 1.
        if (finalCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(finalCount));
        }
        if (finalIndex < 0 || finalIndex >= finalCount)
        {
            throw new ArgumentOutOfRangeException(nameof(finalIndex));
        }
        // Creation and link are separate requests, so an atomic claim would overstate what
        // happened; only other known guarantees pass.
        if (guarantee == ContentWriteGuarantee.Atomic)
        {
            throw new ArgumentException(
                "Contentful never issues an atomic compound guarantee.",
                nameof(guarantee));
        }
        Guarantee = Ixrovik.Operations.ContentWriteGuarantees.RequireKnown(guarantee);
        SlotPreimage = slotPreimage;
        FinalIndex = finalIndex;
        FinalCount = finalCount;
    }

    public ContentfulCompoundAddRequest Request { get; }
    public string OriginalPageRevision => Request.ExpectedPageRevision;
    public ContentConditionalWriteReceipt PageReceipt { get; }
    public ContentCreationReceipt CreationReceipt { get; }
    public string SlotPreimage { get; }
    public int FinalIndex { get; }
    public int FinalCount { get; }
    public ContentWriteGuarantee Guarantee { get; }
    public bool SlotsHadDefinition { get; }

    /// <summary>
    /// The page's slot cells after this append — the method's own exit state,
    /// carried so the owner hands it on rather than re-deriving it from
    /// <c>FinalCount</c>.
    /// </summary>
    public IReadOnlyList<ContentfulItemProvider.ContentfulSlotCell> After { get; }
}

internal sealed class ContentfulCompoundAddRefusal
{
    public ContentfulCompoundAddRefusal(
        ContentOperationRefusalReason reason,
        string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("A refusal explanation is required.", nameof(message));
        }
        Reason = reason;
        Message = message;
    }

    public ContentOperationRefusalReason Reason { get; }
    public string Message { get; }
}

/// <summary>
/// Evidence for an add that may have done part of its work; the flag checks below keep the stopped,
/// observed and unknown states consistent.
/// </summary>
internal sealed class ContentfulCompoundAddPartialEvidence
{
    public ContentfulCompoundAddPartialEvidence(
        ContentfulCompoundAddRequest request,
        string reason,
        ContentCreationPartialEvidence creationEvidence,
        ContentCreationReceipt? creationReceipt,
        bool pageWriteOutcomeUnknown,
        ContentfulLinkStop? stoppedBy = null,
        bool linkObserved = false)
    {
        // A link the page's fence stopped has a block it made behind it, and
        // only an unknown, unobserved link can be followed afterwards.
        if (stoppedBy is not null && (creationReceipt is null || linkObserved))
        {
            throw new ArgumentException(
                "A link the page's fence stopped names the block it made and was not observed.",
                nameof(stoppedBy));
        }
        // Observation is a follow-up to an unacknowledged page write, so it needs both a made
        // block and an unknown outcome.
        if (linkObserved && (creationReceipt is null || !pageWriteOutcomeUnknown))
        {
            throw new ArgumentException(
                "Only an unacknowledged link of a made block can be observed afterwards.",
                nameof(linkObserved));
        }
        StoppedBy = stoppedBy;
        LinkObserved = linkObserved;
        Request = request ?? throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("An uncertainty explanation is required.", nameof(reason));
        }
        CreationEvidence = creationEvidence ?? throw new ArgumentNullException(nameof(creationEvidence));
        // Partial evidence may lack a created coordinate, yet its parent must still be this
        // request's blocks folder.
        if (!creationEvidence.ParentCoordinate.Equals(request.Creation.Parent)
            || (creationEvidence.CreatedCoordinate is not null
                && creationEvidence.CreatedCoordinate.Item.ItemId != request.Creation.ItemId))
        {
            throw new ArgumentException(
                "Partial creation evidence belongs to another participant.",
                nameof(creationEvidence));
        }
        if (creationReceipt is not null
            && (creationReceipt.CreatedCoordinate.Item.ItemId != request.Creation.ItemId
                || !creationReceipt.ParentCoordinate.Equals(request.Creation.Parent)))
        {
            throw new ArgumentException(
                "The creation receipt belongs to another participant.",
                nameof(creationReceipt));
        }
        Reason = reason;
        CreationReceipt = creationReceipt;
        PageWriteOutcomeUnknown = pageWriteOutcomeUnknown;
    }

    public ContentfulCompoundAddRequest Request { get; }
    public string Reason { get; }
    public string OriginalPageRevision => Request.ExpectedPageRevision;
    public ContentCreationPartialEvidence CreationEvidence { get; }
    public ContentCreationReceipt? CreationReceipt { get; }
    public bool PageWriteOutcomeUnknown { get; }

    /// <summary>
    /// What the page's own fence said, when the link is exactly what stopped:
    /// the revision Contentful now holds and the kind it calls it. Present
    /// only beside a creation receipt — a link the fence stopped necessarily
    /// names a block it made.
    /// </summary>
    public ContentfulLinkStop? StoppedBy { get; }

    /// <summary>
    /// The follow-up request read the page back and found the link landed:
    /// the same evidence as an acknowledged link, only observed one request
    /// later rather than returned in it.
    /// </summary>
    public bool LinkObserved { get; }
}

/// <summary>
/// Exactly one of Result, Refusal or PartialEvidence is set, matching Kind; the private constructor
/// and factories keep that pairing.
/// </summary>
internal sealed class ContentfulCompoundAddOutcome
{
    private ContentfulCompoundAddOutcome(
        ContentfulCompoundAddOutcomeKind kind,
        ContentfulCompoundAddResult? result,
        ContentfulCompoundAddRefusal? refusal,
        ContentfulCompoundAddPartialEvidence? partialEvidence)
    {
        Kind = kind;
        Result = result;
        Refusal = refusal;
        PartialEvidence = partialEvidence;
    }

    public ContentfulCompoundAddOutcomeKind Kind { get; }
    public bool IsAcknowledged => Kind == ContentfulCompoundAddOutcomeKind.Acknowledged;
    public ContentfulCompoundAddResult? Result { get; }
    public ContentfulCompoundAddRefusal? Refusal { get; }
    public ContentfulCompoundAddPartialEvidence? PartialEvidence { get; }

    public static ContentfulCompoundAddOutcome Acknowledged(
        ContentfulCompoundAddResult result)
    {
        return new ContentfulCompoundAddOutcome(
            ContentfulCompoundAddOutcomeKind.Acknowledged,
            result ?? throw new ArgumentNullException(nameof(result)),
            null,
            null);
    }

    /// <summary>
    /// Use only when nothing has been written; anything that may have taken effect belongs in
    /// PartialOrUncertain.
    /// </summary>
    public static ContentfulCompoundAddOutcome RefusedBeforeEffects(
        ContentOperationRefusalReason reason,
        string message)
    {
        return new ContentfulCompoundAddOutcome(
            ContentfulCompoundAddOutcomeKind.RefusedBeforeEffects,
            null,
            new ContentfulCompoundAddRefusal(reason, message),
            null);
    }

    public static ContentfulCompoundAddOutcome PartialOrUncertain(
        ContentfulCompoundAddPartialEvidence evidence)
    {
        return new ContentfulCompoundAddOutcome(
            ContentfulCompoundAddOutcomeKind.PartialOrUncertain,
            null,
            null,
            evidence ?? throw new ArgumentNullException(nameof(evidence)));
    }
}
