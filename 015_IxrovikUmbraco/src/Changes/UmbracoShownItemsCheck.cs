using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Umbraco.Contracts;
using Ixrovik.Umbraco.Http;
using Ixrovik.Umbraco.Protocol;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Umbraco.Changes;

/// <summary>
/// Whether the Umbraco items a Screen holds still match the site: one batch revision read
/// of them, each judged by its own journal row - newer, deleted, or no longer in the journal
/// means it has changed - and a read that is refused does not claim anything, with the
/// reason said to the person.
/// </summary>
internal sealed class UmbracoShownItemsCheck : IShownItemsCheckExtension
{
    private readonly UmbracoMount _mount;

    /// <summary>Making one asks of nothing: it holds the mount that judges each check.</summary>
    public UmbracoShownItemsCheck(UmbracoMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <inheritdoc />
    public Task<ShownItemsCheck> CheckAsync(
        IReadOnlyList<ContentRef> shown,
        ActingSubject person,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(person);

        // Reads is taken once so both forget callbacks act on the same store reads.
        UmbracoStoreReads reads = _mount.Reads;
        // Set only when the judge runs; the per-item forget then clears that person's cached
        // reads, and does nothing if judging never started.
        UmbracoReader? asking = null;

        return ShownItemsChecks.CheckAsync(
            shown,
            _mount.StoreId,
            UmbracoStoreIds.IsRoot,
            (judged, ct) => JudgeAsync(judged, asking = UmbracoChangeReaders.ForScreen(_mount, person), ct),
            reads.Forget,
            id =>
            {
                if (asking is { } w)
                {
                    reads.ForgetFor(w.Key, id);
                }
            },
            _mount.Changes,
            cancellationToken);
    }

    private async Task<ShownItemsCheck> JudgeAsync(
        IReadOnlyList<ContentRef> judged,
        UmbracoReader? reader,
        CancellationToken cancellationToken)
    {
        // A person with no reader gets no claims and zero items checked, with the reason to show
        // them.
        if (reader is null)
        {
            return new ShownItemsCheck(
                Array.Empty<ShownItemChange>(),
                0,
                "This person reads nothing of the Umbraco site here.");
        }

        // Only the items whose revision is held are judged.
        Dictionary<Guid, (ContentRef Item, long Revision)> held = judged
            .Select(item => (Item: item, Revision: _mount.Reads.Snapshots.RevisionOf(reader.Key, item.ItemId)))
            .Where(x => x.Revision.HasValue)
            .ToDictionary(x => x.Item.ItemId, x => (x.Item, x.Revision!.Value));

        // With no held revisions there is nothing to compare, so no site call is made.
        if (held.Count == 0)
        {
            return ShownItemsCheck.Nothing;
        }

        List<ShownItemChange> changes = [];

        try
        {
            // Verification stays bounded by the protocol's batch limit.
            foreach (Guid[] chunk in held.Keys.Chunk(100))
            {
                IxrovikRevisionsResponse response = await reader.Gateways.Package
                    .GetRevisionsAsync(chunk, cancellationToken)
                    .ConfigureAwait(false);

                // ToDictionary throws if the answer repeats an id, so one row per id is assumed.
                Dictionary<Guid, IxrovikRevisionRow> current = response.Items
                    .ToDictionary(r => r.Id);

                foreach (Guid id in chunk)
                {
                    (ContentRef item, long revision) = held[id];

                    // An id missing from the answer, or whose journal row is a delete, is reported
                    // as gone rather than changed.
                    if (!current.TryGetValue(id, out IxrovikRevisionRow? row)
                        || string.Equals(row.Source, "delete", StringComparison.Ordinal))
                    {
                        changes.Add(new ShownItemChange(item, ShownItemChangeKind.Gone));
                        continue;
                    }

                    // Higher is newer.
                    if (row.Revision > revision)
                    {
                        changes.Add(new ShownItemChange(item, ShownItemChangeKind.Changed));
                    }
                }
            }
        }
        catch (UmbracoRefusedException refused) when (refused.Kind is
            UmbracoRefusalKind.CredentialRejected or UmbracoRefusalKind.LinkMissing
            or UmbracoRefusalKind.LinkBroken or UmbracoRefusalKind.PackageMissing)
        {
            return new ShownItemsCheck(Array.Empty<ShownItemChange>(), 0, refused.Refusal.Reason);
        }

        // The count is of held items only, not of everything shown.
        return new ShownItemsCheck(changes, held.Count);
    }
}
