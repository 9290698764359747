using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Server.Content.Webhooks;

/// <summary>
/// The sink a remote provider's parcel is kept in: durable, the <em>authorized</em>
/// instance alone (an unknown store is a no-op, so a forged route keeps nothing), and it
/// wakes the settle owner because a parcel can only move a settled store once kept.
/// </summary>
internal sealed class ChangeLogInbox : IChangeLogInbox
{
    private readonly IContentWebhookStore store;
    private readonly ContentWebhookSignal signal;
    private readonly TimeProvider time;

    public ChangeLogInbox(IContentWebhookStore store, ContentWebhookSignal signal, TimeProvider time)
    {
        this.store = store;
        this.signal = signal;
        this.time = time;
    }

    /// <inheritdoc/>
    public async Task<int> KeepAsync(
        string storeId,
        IReadOnlyList<InboundChange> changes,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentNullException.ThrowIfNull(changes);

        // A parcel mixing stores is refused whole before anything is kept, so one store's route
        // can never write rows for another store.
        if (changes.Any(change =>
            !string.Equals(change.StoreId, storeId, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "Every change kept belongs to the store named.",
                nameof(changes));
        }

        // An empty parcel has no business here: nothing to keep, nothing to wake for.
        if (changes.Count == 0)
        {
            return 0;
        }

        // The authorized row, looked up live. A store the column holds no live row for
        // keeps nothing -- what a forged route is worth.
        ContentWebhookSubscription? subscription =
            (await this.store.ListAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(row => row.IsLive && string.Equals(row.StoreId, storeId, StringComparison.Ordinal));
        if (subscription is null)
        {
            return 0;
        }

        // The count returned is what was newly added, not what was sent; a re-delivered parcel can
        // come back as zero here.
        int added = await this.store.KeepFollowedAsync(
            subscription.SubscriptionId,
            changes.Select(ContentWebhookInboxEntry.Of).ToList(),
            this.time.GetUtcNow().UtcDateTime,
            cancellationToken).ConfigureAwait(false);

        if (added > 0)
        {
            // Only a growth moves anything: a provider re-delivering what it already sent
            // must neither settle the store nor get to move the window.
            this.signal.Wake();
        }
        return added;
    }
}
