using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

using Ixrovik.Contentful.Contracts;
using Ixrovik.Contentful.Reader;

namespace Ixrovik.Contentful.ReadAuthority;

internal sealed partial class ContentfulScopedPersonReads
{
    private enum Coverage
    {
        None,
        Pages,
        All,
        Links
    }

    /// <summary>
    /// Returns the targets that could be resolved; ids answered without a value are added to
    /// `answered` instead. With resolveUnknown false nothing is read from the repository.
    /// </summary>
    internal async Task<List<Target>> ScopedReadsAsync(
        IReadOnlyCollection<ContentfulPrefetchTarget> targets, HashSet<Guid> answered,
        CancellationToken cancellationToken, bool resolveUnknown = true)
    {
        var open = new List<Guid>();
        var resolved = new List<Target>();

        foreach (var target in targets)
        {
            // A target without an item id is skipped.
            if (target is null || target.ItemId == Guid.Empty)
                continue;

            var itemId = target.ItemId;

            // The synthesized model id is not Contentful's id: keeping it in `open` would send
            // a useless query and count a structural id as a miss. Answered, so the framework
            // does not wait on a resource the provider cannot fetch.
            if (IsModelId(itemId))
            {
                answered.Add(itemId);
                continue;
            }

            // A held page answers directly. A page held or withheld only through a presence
            // announcement is dropped when the target arrives without presence, so it is read
            // again. A withheld or unknown item is answered without a value.
            lock (_gate)
            {
                // Both removals must succeed for the version to move, so a page held without a
                // presence announcement stays held.
                if (!target.Presence && _presenceHeld.Remove(itemId) && _held.Remove(itemId))
                    _version++;

                if (_held.TryGetValue(itemId, out var heldTarget))
                {
                    resolved.Add(new Target(heldTarget.Kind, heldTarget.SysId, itemId));
                    continue;
                }

                if (!target.Presence && _presenceWithheld.Remove(itemId) && _withheld.Remove(itemId))
                    _version++;

                if (_withheld.Contains(itemId) || _unknown.Contains(itemId))
                {
                    answered.Add(itemId);
                    continue;
                }

                // Linked answers are reused only after held, withheld and unknown are checked, so
                // those take precedence.
                if (_linked.TryGetValue(itemId, out var linked))
                {
                    resolved.Add(linked);
                    continue;
                }
            }

            if (!string.IsNullOrWhiteSpace(target.NativeId) && Of(target.NativeId!, itemId) is { } keyed)
            {
                resolved.Add(keyed);
                continue;
            }

            open.Add(itemId);
        }

        // A target without Contentful reference metadata is resolved through the durable
        // issued-id mapping before the repository query runs blind.
        if (open.Count > 0 && _ids != null)
        {
            var issued =
                await _ids.FindAsync(StoreId, open, cancellationToken)
                    .ConfigureAwait(false);

            foreach (var (itemId, identity) in issued)
            {
                ContentfulResourceKind? kind = identity.Kind switch
                {
                    ContentfulIssuedIdKind.Entry => ContentfulResourceKind.Entry,
                    ContentfulIssuedIdKind.Asset => ContentfulResourceKind.Asset,
                    _ => null
                };

                if (kind is { } issuedKind)
                {
                    resolved.Add(new Target(issuedKind, identity.SysId, itemId));
                    // Removing inside the loop over `issued` is fine because the loop walks the
                    // store result, not `open`.
                    open.Remove(itemId);
                }
            }
        }

        // And one which the current view KNOWS by identity, though the durable mapping did not have it:
        // anything else would send the repository an id it can only put into "missing".
        foreach (var itemId in open.ToArray())
        {
            if (_host.KnownId(itemId) is { } known)
            {
                resolved.Add(new Target(known.Kind, known.SysId, itemId));
                open.Remove(itemId);
            }
        }

        // Without resolution the open ids are parked for a later call. A resolving call takes
        // the parked ids that are still undecided along, and reads everything in one batch
        // when more than one id is open.
        var unknown = new List<Guid>();

        lock (_gate)
        {
            if (!resolveUnknown)
            {
                // Duplicates are skipped so a parked id is read once, even when several
                // non-resolving calls name it.
                _pendingUnknown.AddRange(open.Where(itemId => !_pendingUnknown.Contains(itemId)));
                return resolved;
            }

            // Parked ids stay parked when nothing is open, and are taken along by the next call
            // that has an open id.
            if (open.Count == 0)
                return resolved;

            foreach (var pending in _pendingUnknown)
            {
                // Parked ids already decided since they were parked, or already open in this call,
                // are not read again.
                if (!open.Contains(pending) && !_held.ContainsKey(pending)
                    && !_withheld.Contains(pending) && !_unknown.Contains(pending))
                    unknown.Add(pending);
            }

            _pendingUnknown.Clear();
        }

        // A single id skips the batch and is probed singly below; two or more, counting parked
        // ones, go in one batch.
        if (open.Count + unknown.Count > 1)
        {
            var batch = new List<Target>();

            var allTargets = open.Concat(unknown).ToList();

            await ResolveUnknownBatchAsync(allTargets, batch, answered, cancellationToken)
            .ConfigureAwait(false);

            // Parked ids are read for their side effects only; just this call's open ids are
            // returned.
            resolved.AddRange(batch.Where(target => open.Contains(target.ItemId)));
            return resolved;
        }

        foreach (var itemId in open)
        {
            // Each remaining id is tried as an entry and then as an asset, by the sys id it
            // was derived from.
            var keyID = ContentfulIds.Entry(itemId.ToString("N")) == itemId;

            if (keyID)
            {
                var entry =
                    await _reader.OneAsync(_keyed, ContentfulResourceKind.Entry, itemId.ToString("N"),
                        false, cancellationToken).ConfigureAwait(false);

                if (entry is
                    {
                        Found: true,
                        Document: JsonObject entryFields
                    }
                   )
                {
                    // The found document is taken into the cache without presence before the
                    // target is returned.
                    Take(ContentfulResourceKind.Entry, itemId.ToString("N"), entryFields, _time.GetUtcNow(), false);
                    resolved.Add(new Target(ContentfulResourceKind.Entry, itemId.ToString("N"), itemId));
                    continue;
                }
            }

            // Reached when the entry check fails or the entry read misses; the same round-trip
            // test is applied for assets.
            keyID = ContentfulIds.Asset(itemId.ToString("N")) == itemId;

            if (keyID)
            {
                var asset =
                    await _reader.OneAsync(_keyed, ContentfulResourceKind.Asset, itemId.ToString("N"),
                        false, cancellationToken).ConfigureAwait(false);

                if (asset is
                    {
                        Found: true,
                        Document: JsonObject assetFields
                    }
                   )
                {
                    Take(ContentfulResourceKind.Asset, itemId.ToString("N"), assetFields, _time.GetUtcNow(), false);
                    resolved.Add(new Target(ContentfulResourceKind.Asset, itemId.ToString("N"), itemId));
                    continue;
                }
            }

            // Answered as unresolved, sticky for the same reason a withheld answer is.
            lock (_gate)
            {
                // The version moves only when the id is newly marked unknown, so repeat misses do
                // not change it.
                if (_unknown.Add(itemId))
                    _version++;
            }

            answered.Add(itemId);
        }

        return resolved;
    }
}

internal sealed record ContentfulEntryListing(
    IReadOnlyList<string> Types,
    string? ParentSysId,
    string? Text,
    bool ByName,
    bool Descending);

internal sealed record ContentfulAssetListingSpec(
    string? Kind,
    string? Text,
    bool ByName,
    bool Descending);
