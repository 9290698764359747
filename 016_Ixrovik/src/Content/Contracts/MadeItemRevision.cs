/*
 * Immutable pair of a coordinate a write created and the revision token it settled, with an
 * optional restored-to token; only the constructor sets them, and it rejects a null item or
 * revision.
 */
using Ixrovik.Utils;

namespace Ixrovik.Content.Contracts;

/// <summary>
/// One coordinate a write minted, and the revision it last settled (primitives 1.3).
/// </summary>
public sealed class MadeItemRevision
{
    public MadeItemRevision(ContentRef item, RevisionToken revision, RevisionToken? restoredTo = null)
    {
        Item = item ?? throw new ArgumentNullException(nameof(item));
        // MutationReceipt never accepts a moving touched coordinate, so a moving item here could
        // never match one of them.
        if (item.IsMoving)
            throw new ArgumentException(
                "A made item is named by its exact coordinate, not a lookup request.", nameof(item));
        Revision = revision ?? throw new ArgumentNullException(nameof(revision));
        RestoredTo = restoredTo;
    }

    public ContentRef Item { get; }
    public RevisionToken Revision { get; }
    public RevisionToken? RestoredTo { get; }
}
