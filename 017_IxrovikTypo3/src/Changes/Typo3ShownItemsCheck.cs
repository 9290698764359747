using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Typo3.Contracts;
using Ixrovik.Typo3.Protocol;

namespace Ixrovik.Typo3.Changes;

/// <summary>
/// Answers the reconnect checkup for a mounted TYPO3 site. Each shown item this reader has seen is judged by the
/// ordinal of its current revision token against the ordinal kept at the last sighting: a higher ordinal marks it
/// changed, and an item the reader can no longer read marks it gone.
/// </summary>
internal sealed class Typo3ShownItemsCheck(Typo3Mount mount) : IShownItemsCheckExtension
{
    private readonly Typo3Mount _mount = mount ?? throw new ArgumentNullException(nameof(mount));

    /// <inheritdoc />
    public Task<ShownItemsCheck> CheckAsync(IReadOnlyList<ContentRef> shown, ActingSubject person, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(person);
        Typo3StoreReads reads = _mount.Reads;
        MountReader? asking = null;
        // The pages root stands for the site itself; forgotten items leave the shared reads and, once a reader is
        // known, that reader's own reads as well.
        return ShownItemsChecks.CheckAsync(
            shown,
            _mount.StoreId,
            id => id == reads.PagesRoot,
            (judged, ct) =>
            {
                // The reader is resolved only when judging starts and kept in asking, so the
                // per-reader forget callback acts only once a reader is known.
                asking = ReaderOf(person);
                return JudgeAsync(judged, asking, ct);
            },
            id => reads.Forget([id]),
            id => { if (asking is not null) reads.ForgetFor(asking, id); },
            _mount.Changes,
            cancellationToken);
    }

    private MountReader ReaderOf(ActingSubject person) => MountReader.Linked(person, _mount.PersonLinkOf(person));

    /// <summary>
    /// Compares each judged item this reader has seen against its current revision token: an ordinal above the one
    /// kept marks it changed, an item the reader no longer holds marks it gone.
    /// </summary>
    private async Task<ShownItemsCheck> JudgeAsync(IReadOnlyList<ContentRef> judged, MountReader? reader, CancellationToken cancellationToken)
    {
        Typo3StoreReads reads = _mount.Reads;
        // Without a linked reader nothing is judged, so the result carries zero judged items and a
        // reason text instead of an empty success.
        if (reader is null) return new ShownItemsCheck([], 0, "This person reads nothing of the TYPO3 site here: they hold no working link to a backend user.");

        // Only items this reader has a seen ordinal for are judged; their session copies are forgotten and loaded
        // again in one batch.
        var held = new List<(ContentRef Judged, int Language, long At)>();
        foreach (ContentRef entry in judged)
        {
            // Items with no seen ordinal for this reader are skipped entirely, so they count
            // neither as changed nor in the judged total.
            if (reads.Seen.Of(reader, entry.ItemId) is not { } at) continue;
            // A locale with no mapped language falls back to language 0.
            held.Add((entry, reads.LanguageOf(entry.Locale) ?? 0, at));
        }
        if (held.Count == 0) return ShownItemsCheck.Nothing;

        Typo3ReadSession session = reads.SessionFor(reader);
        // Session copies are dropped first so the prefetch loads current tokens instead of
        // answering from what this reader already holds.
        foreach (var entry in held) session.Forget(entry.Judged.ItemId);
        await reads.PrefetchAsync(reader, held.Select(entry => (entry.Judged.ItemId, entry.Language)).ToArray(), cancellationToken).ConfigureAwait(false);

        List<ShownItemChange> changed = [];
        foreach (var (judged_, language, kept) in held)
        {
            Typo3Item? item = reads.Held(reader, judged_.ItemId);
            // An item this reader can no longer read is gone.
            if (item is null) { changed.Add(new(judged_, ShownItemChangeKind.Gone)); continue; }

            // The item's own language coordinate is judged, else any coordinate it holds.
            string? carried = (item.Coordinate(language) ?? item.Any).Token;
            TokenParts? tokenParts = RevisionTokens.Read(carried);
            // A token that cannot be read, or whose ordinal is equal to or below the kept one,
            // leaves the item unchanged.
            if (tokenParts is not null && tokenParts.Ord > kept) changed.Add(new(judged_, ShownItemChangeKind.Changed));
        }
        // The judged count is the number of seen items, including those found unchanged.
        return new(changed, held.Count, null);
    }
}
