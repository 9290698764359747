using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// Everything the Magnolia mount contributes to the "did the site change?" question. The same guards as
/// everything else cross the wire: the global rule sits in front of the fail-safe tally, and reading
/// nothing of the site is a distinct, recognisable false, never a crash.
/// </summary>
internal sealed class MagnoliaShownItemsCheck : IShownItemsCheckExtension
{
    private readonly MagnoliaMount _mount;

    public MagnoliaShownItemsCheck(MagnoliaMount mount) => _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    public Task<ShownItemsCheck> CheckAsync(IReadOnlyList<ContentRef> shown,
                                            ActingSubject person,
                                            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(person);

        var reads = _mount.Reads;
        // Set only when the judge delegate runs, so a per-person forget before any judging is
        // skipped rather than aimed at nobody.
        MountReader? asking = null;
        return ShownItemsChecks.CheckAsync(
            shown,
            _mount.StoreId,
            id => reads.Roots.IsRoot(id),
            async (judged, ct) => await JudgeAsync(judged, asking = ReaderOf(person), ct).ConfigureAwait(false),
            id =>
            {
                // Subtrees are let go before nodes, the same order the judge uses when it sees a
                // newer ordinal.
                reads.ForgetSubtrees([id]);
                reads.ForgetNodes([id]);
            },
            id =>
            {
                // A person with no working link has no per-person reads to forget.
                if (asking is not null)
                    reads.ForgetFor(asking, id);
            },
            _mount.Changes,
            cancellationToken);
    }

    /// <summary>The Magnolia footprint this person reads the site through, read straight off the live path rather than any per-request memory.</summary>
    private MountReader? ReaderOf(ActingSubject person) =>
        MountReader.Linked(person, _mount.PersonLinkOf(person));

    private async Task<ShownItemsCheck> JudgeAsync(IReadOnlyList<ContentRef> judged,
                                                  MountReader? reader,
                                                  CancellationToken cancellationToken)
    {
        var reads = _mount.Reads;

        // No working link, or a person this mount was never pointed at: they read nothing of the site here,
        // so nothing of the site is "shown to them" – a distinct, legible false (stale-seen-revision: the
        // integration decides what a person sees, so a person it cannot map sees nothing to go stale).
        if (reader is null)
            return new ShownItemsCheck([], 0, "This person reads nothing of the Magnolia site here: they hold no working link to a Magnolia user.");

        // Decide from the media's own revision marker, not from a cached heading: exactly the page
        // pipeline's boundedness. A piece whose ordinal has moved past what this person holds is one URL
        // in the batched snapshot read – no walk, no download, no disk write. A node the server no longer
        // has is gone; one it cannot place under any root, or whose revision it cannot tell, is left
        // unjudged (ADR 7 and the no-false-goes-stale rule).
        var held = new Dictionary<Guid, (ContentRef Ref, NodeAddress Address, long SeenOrdinal)>();
        foreach (var c in judged)
        {
            // An item this person has no recorded revision for was never seen here, so it is left
            // out of the tally.
            if (reads.Seen.Of(reader, c.ItemId) is not { } seen)
                continue;
            if (reads.Identities.Known(c.ItemId) is not { } address)
                continue; // we no longer hold the address: unjudged, never invented as gone
            held[c.ItemId] = (c, address, seen);
        }

        // Nothing held means nothing to ask the server, so no network read is made.
        if (held.Count == 0)
            return ShownItemsCheck.Nothing;

        var changes = new List<ShownItemChange>();
        var moved = false;

        // Grouping by workspace keeps each server read to one batched call per workspace; the
        // ordinal comparison keeps names exact.
        foreach (var workspace in held.GroupBy(p => p.Value.Address.Workspace, StringComparer.Ordinal))
        {
            var uuids = workspace.Select(p => p.Value.Address.Uuid).ToArray();
            // ToDictionary throws if the server returns one id twice.
            var fresh = (await reads.FreshAsync(reader, workspace.Key, uuids, cancellationToken).ConfigureAwait(false))
                .ToDictionary(n => n.Id);

            foreach (var (itemId, (c, _, seenOrdinal)) in workspace)
            {
                // Only a node the server did not return counts as gone; an item with no known
                // address never reaches this point.
                if (!fresh.TryGetValue(itemId, out var node))
                {
                    changes.Add(new ShownItemChange(c, ShownItemChangeKind.Gone));
                    continue;
                }

                // What this person holds, named against what is on the site now. A cached fetch is never
                // the changes signal and is never compared against (ADR 7).
                var item = MagnoliaItemRevision.Of(node.Record);
                // A missing revision is left unjudged, and an equal or older ordinal is no change.
                // For example, seen 5 and now 7 marks a move, while seen 7 and now 7 does not.
                if (item is not null && item.Item.Ordinal > seenOrdinal)
                {
                    // Only the cached reads the answer rests on are let go, and each stamp is let go
                    // together with what it described: node content and listed subtrees. Cached content
                    // bodies and binaries stay, valid forever at their own ordinal (ADR 7). The watermark
                    // is this person's own.
                    reads.ForgetSubtrees([itemId]);
                    reads.ForgetNodes([itemId]);
                    // The newer ordinal is noted only after the stale reads are dropped, so the
                    // next pass compares against 7 and reports nothing.
                    reads.Seen.Note(reader, itemId, item.Item.Ordinal);
                    moved = true;
                }
            }
        }

        // The wake rides a read that just saw the site move, costs nothing more than what this pass
        // already fetched, and means the "changed" answer this read just gave corresponds to a published
        // announcement: a caller that treats coming-back-false as the signal to look (the client's focus
        // re-check) must not find the announcement still held back and conclude nothing is fresh. The
        // watermark is already noted, so the wake announces exactly this change and every later pass
        // reads "nothing" again.
        if (moved)
            _mount.WakeFollower();

        // The count is every held item that was judged, not the number of changes.
        return new ShownItemsCheck(changes, held.Count);
    }
}
