using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Server.Content.Webhooks
{
    /// <summary>
    /// One store's "instant updates" in Settings → Notifications: the lifecycle
    /// of its <see cref="ContentWebhookSubscription"/> row. Turning instant
    /// updates on asks the CMS's extension, in the administrator's own session,
    /// to create the webhook definition; a failure there leaves the row waiting
    /// for manual setup. Clearing the box disables the row and asks the CMS to
    /// delete its definition.
    ///
    /// The receiver reads this class's announcements via
    /// <see cref="IntervalMsAsync"/> and <see cref="Participates"/>, both served
    /// from a short-lived cache of the subscription rows. A database read that
    /// fails leaves the cached rows answering (none before the first
    /// successful read).
    /// </summary>
    internal sealed class ContentWebhookSubscriptions
    {
        /// <summary>The fast-revalidation interval (ms) — the fallback whenever
        /// the store lacks a healthy recent delivery.</summary>
        internal const int FastIntervalMs = 15_000;

        /// <summary>The long interval (ms) announced while an active
        /// subscription has a recent, unrefused delivery.</summary>
        internal const int SlowIntervalMs = 60_000;

        /// <summary>How recent the last delivery must be for the long
        /// interval.</summary>
        internal static readonly TimeSpan HealthyDeliveryAge = TimeSpan.FromMinutes(10);

        /// <summary>How long a rotated-away secret keeps verifying.</summary>
        internal static readonly TimeSpan PreviousKeyGrace = TimeSpan.FromHours(24);

        private readonly IContentWebhookStore _store;
        private readonly Func<IContentExtensions> _extensions;
        private readonly Func<IContentStores> _stores;
        private readonly TimeProvider _time;
        private readonly ILogger _logger;
        private readonly object _gate = new();
        private readonly SemaphoreSlim _refreshGate = new(1, 1);
        private (DateTimeOffset at, IReadOnlyList<ContentWebhookSubscription> rows)? _cached;
        private IReadOnlyCollection<string> _draining = Array.Empty<string>();

        // The waiting-work facts of the status card — provided after
        // construction through UseWaitingFacts. Null until then.
        private Func<string, CancellationToken, Task<OutsideEditWaiting?>>? _waiting;

        public ContentWebhookSubscriptions(
            IContentWebhookStore store,
            Func<IContentExtensions> extensions,
            Func<IContentStores> stores,
            TimeProvider time,
            ILogger logger)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _extensions = extensions ?? throw new ArgumentNullException(nameof(extensions));
            _stores = stores ?? throw new ArgumentNullException(nameof(stores));
            // A null time provider falls back to the system clock, and a null logger silences the
            // warnings.
            _time = time ?? TimeProvider.System;
            _logger = logger;
        }

        /// <summary>The outside-edit journaling delay; the subscription
        /// cache lives half of it.</summary>
        internal static TimeSpan JournalingDelay => OutsideEditTimings.JournalingDelay;

        /// <summary>
        /// The rows answering announcements are at most half a journaling delay old. For example, a
        /// 20 s delay gives a 10 s cache.
        /// </summary>
        private static TimeSpan CacheLifetime => JournalingDelay / 2;

        /// <summary>The request-facing interval announcement for a store,
        /// decided by <see cref="IntervalOf"/> over the cached rows.</summary>
        public async Task<int> IntervalMsAsync(
            string storeId,
            CancellationToken cancellationToken = default)
            => IntervalOf(LiveOf(await CachedAsync(cancellationToken).ConfigureAwait(false), storeId), _time.GetUtcNow().UtcDateTime);

        /// <summary>True while the store keeps a live row, or a disabled row
        /// the store still lists as draining.</summary>
        public bool Participates(string storeId)
        {
            // This goes through the synchronous reader, which may block on a database read when
            // the cache has expired.
            if (LiveOf(Cached(), storeId) is not null)
            {
                return true;
            }

            // A store with no live row participates only while the draining set from the last
            // refresh names it.
            lock (_gate)
            {
                return _draining.Contains(storeId);
            }
        }

        /// <summary>Provides the waiting-work facts of the Notifications card
        /// after construction.</summary>
        internal void UseWaitingFacts(Func<string, CancellationToken, Task<OutsideEditWaiting?>> waiting) => _waiting = waiting;

        /// <summary>The cadence announcement of a live row: the slow interval
        /// for an active row whose last delivery is within
        /// <see cref="HealthyDeliveryAge"/> (inclusive) and not followed by a
        /// refusal; the fast interval otherwise.</summary>
        internal static int IntervalOf(ContentWebhookSubscription? live, DateTime nowUtc)
            => live is { State: ContentWebhookState.Active }
               && live.LastDeliveryAtUtc is { } lastDelivery
               && nowUtc - lastDelivery <= HealthyDeliveryAge
               && (live.LastRefusalAtUtc is not { } lastRefusal || lastRefusal < lastDelivery)
                   ? SlowIntervalMs
                   : FastIntervalMs;

        /// <summary>The store view's status vocabulary, one card per store
        /// whose extension offers instant updates.</summary>
        public async Task<IReadOnlyList<ContentWebhookStatus>> StatusAsync(CancellationToken cancellationToken)
        {
            var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            var extensions = _extensions();
            var stores = _stores();
            var managed = (stores?.Stores ?? Array.Empty<Ixrovik.Content.ContentStore>())
                .Select(store => store.Id)
                .Where(id => extensions?.Of<IChangeSubscriptionExtension>(id) is not null)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var statuses = new List<ContentWebhookStatus>();
            foreach (var id in managed)
            {
                var status = StatusOf(id, rows);
                // Without waiting facts the card is returned with the zero values from StatusOf.
                if (_waiting is not null)
                {
                    try
                    {
                        var waiting = await _waiting(id, cancellationToken).ConfigureAwait(false);
                        if (waiting is not null)
                        {
                            status = status with
                            {
                                DeliveriesWaiting = waiting.DeliveriesWaiting,
                                WaitingSinceUtc = waiting.WaitingSinceUtc,
                                EditsNotRecorded = waiting.EditsNotRecorded,
                                NotRecordedSinceUtc = waiting.NotRecordedSinceUtc,
                            };
                        }
                    }
                    catch (Exception reading) when (reading is not OperationCanceledException)
                    {
                        _logger?.LogWarning(reading, "The outside-edit facts of {Store} could not be read for the status card.", id);
                    }
                }

                statuses.Add(status);
            }

            return statuses;
        }

        private ContentWebhookStatus StatusOf(string storeId, IReadOnlyList<ContentWebhookSubscription> rows)
        {
            var live = LiveOf(rows, storeId);
            // Any disabled row of the store still carrying the cleanup marker sets this flag,
            // whatever state the live row is in.
            var manualOff = rows.Any(row => row.StoreId == storeId
                && row.State == ContentWebhookState.Disabled && row.RemoteCleanupPending);
            var now = _time.GetUtcNow().UtcDateTime;
            return new ContentWebhookStatus(
                storeId,
                live is null ? "off" : StateName(live.State),
                live?.SubscriptionId.ToString("D"),
                live?.CallbackUrl,
                live?.LastDeliveryAtUtc,
                live?.LastRefusalAtUtc,
                live?.LastRefusalReason,
                manualOff,
                IntervalOf(live, now),
                0,
                null,
                0,
                null);
        }

        internal static string StateName(ContentWebhookState state) => state switch
        {
            ContentWebhookState.Pending => "pending",
            ContentWebhookState.PendingManual => "pendingManual",
            ContentWebhookState.Active => "active",
            _ => "off",
        };

        /// <summary>Ticks the checkbox on. An active row answers as it is. A
        /// new row is inserted pending with a fresh secret; an existing row
        /// whose definition the CMS already knows becomes active, otherwise it
        /// gets a fresh secret. The CMS's extension is then asked, in the
        /// administrator's own session, to create the definition; on success
        /// the row becomes active, otherwise it waits for manual setup and the
        /// setup values are returned.</summary>
        public async Task<ContentWebhookStepResult> TurnOnAsync(
            string storeId,
            string callbackBase,
            ActingSubject administrator,
            CancellationToken cancellationToken)
        {
            var extension = Extension(storeId);
            var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            var live = LiveOf(rows, storeId);
            // An active row is returned as it is. No secret is made and no setup values are
            // returned.
            if (live is { State: ContentWebhookState.Active })
            {
                return new ContentWebhookStepResult(StatusOf(storeId, rows), null, null);
            }

            string secret;
            if (live is null)
            {
                var subscriptionId = Guid.NewGuid();
                secret = ContentWebhookSecrets.Generate();
                var now = _time.GetUtcNow().UtcDateTime;
                live = new ContentWebhookSubscription(
                    subscriptionId,
                    storeId,
                    IntegrationKindOf(extension),
                    ContentWebhookState.Pending,
                    ContentWebhookSecrets.Hash(secret),
                    null,
                    null,
                    CallbackUrl(callbackBase, subscriptionId),
                    null,
                    false,
                    Describe(administrator),
                    now,
                    null,
                    null,
                    null,
                    now + JournalingDelay,
                    null,
                    1);
                // A concurrent turn-on for the same store wins the insert; this
                // one is refused.
                if (!await _store.InsertAsync(live, cancellationToken).ConfigureAwait(false))
                {
                    throw new ContentWebhookRefusedException(409, "Instant updates are being turned on for this store already; try again.");
                }

                Invalidate();
            }
            else
            {
                // A definition the CMS already holds for this subscription:
                // the row becomes active without a new secret.
                if (await extension.FindAsync(
                        live.SubscriptionId.ToString("D"), administrator, cancellationToken)
                    .ConfigureAwait(false) is { Status: ChangeSubscriptionStatus.Done, RemoteDefinitionId: { } remoteAfterFind })
                {
                    await UpdateAsync(
                        live,
                        row => row with { State = ContentWebhookState.Active, RemoteDefinitionId = remoteAfterFind },
                        cancellationToken).ConfigureAwait(false);
                    rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
                    return new ContentWebhookStepResult(StatusOf(storeId, rows), null, null);
                }

                // A fresh secret; a row waiting for manual setup keeps its
                // previous secret verifying for the grace period.
                secret = ContentWebhookSecrets.Generate();
                live = await UpdateAsync(
                    live,
                    row => row with
                    {
                        SecretHash = ContentWebhookSecrets.Hash(secret),
                        PreviousSecretHash = row.State == ContentWebhookState.PendingManual
                            ? row.SecretHash
                            : null,
                        PreviousValidUntilUtc = row.State == ContentWebhookState.PendingManual
                            ? _time.GetUtcNow().UtcDateTime + PreviousKeyGrace
                            : null,
                        CallbackUrl = CallbackUrl(callbackBase, row.SubscriptionId),
                    },
                    cancellationToken).ConfigureAwait(false)
                    ?? throw new ContentWebhookRefusedException(409, "The subscription changed meanwhile; try again.");
            }

            // The plain secret exists only in this target and the setup values. The row stores its
            // hash alone.
            var target = new ChangeSubscriptionTarget(live.SubscriptionId.ToString("D"), live.CallbackUrl, secret);
            ChangeSubscriptionOutcome created;
            try
            {
                created = await extension.CreateAsync(target, administrator, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(
                    ex,
                    "Instant updates for {Store}: the CMS could not be asked; manual setup is offered.",
                    storeId);
                // An unreachable CMS is treated like a refusal, and the row falls through to
                // manual setup below.
                created = new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null,
                    "The CMS could not be reached.");
            }

            // A created answer without a remote id is not taken as success, and ends in manual
            // setup.
            if (created is { Status: ChangeSubscriptionStatus.Done, RemoteDefinitionId: { } remote })
            {
                await UpdateAsync(
                    live,
                    row => row with { State = ContentWebhookState.Active, RemoteDefinitionId = remote },
                    cancellationToken).ConfigureAwait(false);
                rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
                return new ContentWebhookStepResult(StatusOf(storeId, rows), null, null);
            }

            // Every other outcome ends here, and the same target, with the plain secret, is
            // returned as instructions.
            await UpdateAsync(
                live,
                row => row with { State = ContentWebhookState.PendingManual },
                cancellationToken).ConfigureAwait(false);
            rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return new ContentWebhookStepResult(
                StatusOf(storeId, rows),
                extension.Instructions(target),
                ManualReason(created));
        }

        /// <summary>The manual setup values: a fresh secret on the live row,
        /// the previous one kept verifying for <see cref="PreviousKeyGrace"/>,
        /// returned to the administrator only. The row's state is left
        /// unchanged.</summary>
        public async Task<ContentWebhookStepResult> InstructionsAsync(
            string storeId, CancellationToken cancellationToken)
        {
            var extension = Extension(storeId);
            var row = LiveOf(await RefreshAsync(cancellationToken).ConfigureAwait(false), storeId)
                ?? throw new ContentWebhookRefusedException(409, "Turn instant updates on first.");
            // Each call rotates the secret, so calling twice leaves only the latest key and the
            // one before it verifying.
            var secret = ContentWebhookSecrets.Generate();
            var rotated = await UpdateAsync(
                row,
                current => current with
                {
                    SecretHash = ContentWebhookSecrets.Hash(secret),
                    PreviousSecretHash = current.SecretHash,
                    PreviousValidUntilUtc = _time.GetUtcNow().UtcDateTime + PreviousKeyGrace,
                },
                cancellationToken).ConfigureAwait(false)
                ?? throw new ContentWebhookRefusedException(409, "The subscription changed meanwhile; try again.");
            var target = new ChangeSubscriptionTarget(rotated.SubscriptionId.ToString("D"),
                rotated.CallbackUrl, secret);
            var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return new ContentWebhookStepResult(
                StatusOf(storeId, rows),
                extension.Instructions(target),
                "A new key was made; the previous one works until the first delivery with the new one,"
                + " or 24 hours.");
        }

        /// <summary>The manual definition-id entry: records the pasted CMS
        /// definition id on the live row. No outbound request from the
        /// form-supplied value.</summary>
        public async Task<ContentWebhookStepResult> RegisterRemoteAsync(
            string storeId, string? remoteDefinitionId, CancellationToken cancellationToken)
        {
            // This call's result is unused. It is made to refuse a store without an extension,
            // with a 404, before any other check.
            Extension(storeId);
            // The 256-character limit is checked before trimming, so padded input near the limit
            // is refused. Only the trimmed value is stored.
            if (string.IsNullOrWhiteSpace(remoteDefinitionId) || remoteDefinitionId!.Length > 256)
            {
                throw new ContentWebhookRefusedException(400, "A definition id is required.");
            }

            var row = LiveOf(await RefreshAsync(cancellationToken).ConfigureAwait(false), storeId)
                ?? throw new ContentWebhookRefusedException(409, "Turn instant updates on first.");
            // The result is not checked. Three lost writes leave the id unrecorded without an
            // error.
            await UpdateAsync(
                row,
                current => current with { RemoteDefinitionId = remoteDefinitionId!.Trim() },
                cancellationToken).ConfigureAwait(false);
            var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return new ContentWebhookStepResult(StatusOf(storeId, rows), null, null);
        }

        /// <summary>Clears the checkbox: the live row is disabled and the CMS's
        /// definition — the stored id, or the one the extension finds for this
        /// subscription — is deleted with the administrator's rights. When
        /// deletion fails, the row is marked for remote cleanup.</summary>
        public async Task<ContentWebhookStepResult> TurnOffAsync(
            string storeId, ActingSubject administrator, CancellationToken cancellationToken)
        {
            var extension = Extension(storeId);
            var row = LiveOf(await RefreshAsync(cancellationToken).ConfigureAwait(false), storeId);
            // Turning off a store with nothing live answers the current status. It neither fails
            // nor calls the CMS.
            if (row is null)
            {
                var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
                return new ContentWebhookStepResult(StatusOf(storeId, rows), null, null);
            }

            // The row is disabled before the CMS is asked, so a failed remote delete still leaves
            // instant updates off here.
            var disabled = await UpdateAsync(
                row,
                current => current with { State = ContentWebhookState.Disabled,
                    DisabledAtUtc = _time.GetUtcNow().UtcDateTime },
                cancellationToken).ConfigureAwait(false)
                ?? throw new ContentWebhookRefusedException(409, "The subscription changed meanwhile; try again.");
            var detail = await DeleteRemoteAsync(extension, disabled, administrator, cancellationToken)
                .ConfigureAwait(false);
            var freshRows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return new ContentWebhookStepResult(StatusOf(storeId, freshRows), null, detail);
        }

        /// <summary>Re-runs the remote deletion for every disabled row of the
        /// store that carries the cleanup marker. The marker clears only on
        /// the CMS's positive answer.</summary>
        public async Task<ContentWebhookStepResult> RetryCleanupAsync(
            string storeId, ActingSubject administrator, CancellationToken cancellationToken)
        {
            var extension = Extension(storeId);
            string? detail = null;
            var rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            foreach (var row in rows.Where(row => row.StoreId == storeId
                         && row.State == ContentWebhookState.Disabled
                         && row.RemoteCleanupPending))
            {
                var line = await DeleteRemoteAsync(extension, row, administrator, cancellationToken)
                    .ConfigureAwait(false);
                // Only the last failure's text is kept. A later success does not clear an earlier
                // failure's detail.
                detail = line ?? detail;
            }

            rows = await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return new ContentWebhookStepResult(StatusOf(storeId, rows), null, detail);
        }

        // Removes the CMS's webhook definition for a disabled row and keeps the
        // row's cleanup marker in step with the result.
        private async Task<string?> DeleteRemoteAsync(
            IChangeSubscriptionExtension extension,
            ContentWebhookSubscription disabled,
            ActingSubject administrator,
            CancellationToken cancellationToken)
        {
            ChangeSubscriptionOutcome outcome;
            try
            {
                var remoteId = disabled.RemoteDefinitionId;
                // The outcome starts as success. A row with no stored id whose definition the CMS
                // reports as not found therefore counts as cleaned, without a delete call.
                outcome = new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Done, null, null);
                if (remoteId is null)
                {
                    var found = await extension.FindAsync(
                            disabled.SubscriptionId.ToString("D"), administrator, cancellationToken)
                        .ConfigureAwait(false);
                    if (found is { Status: ChangeSubscriptionStatus.Done, RemoteDefinitionId: { } discovered })
                    {
                        remoteId = discovered;
                    }
                    else if (found.Status != ChangeSubscriptionStatus.NotFound)
                    {
                        // A definition that is not found is already gone; any
                        // other answer stands as the outcome.
                        outcome = found;
                    }
                }

                // Reached with an id either stored on the row or found by subscription id. With
                // neither, the outcome set above stands.
                if (remoteId is not null)
                {
                    outcome = await extension.DeleteAsync(remoteId, administrator, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex,
                    "Instant updates for {Store}: the CMS's definition could not be deleted.",
                    disabled.StoreId);
                // An exception from find or delete becomes an error outcome, so the row is marked
                // for cleanup rather than the failure surfacing. Cancellation still propagates.
                outcome = new ChangeSubscriptionOutcome(ChangeSubscriptionStatus.Failed, null,
                    "The CMS could not be reached.");
            }

            // The cleanup marker is pending exactly while the definition could
            // not be deleted.
            var cleaned = outcome.Status == ChangeSubscriptionStatus.Done;
            // A write happens only when the marker disagrees with the result. A cleaned row
            // carrying the marker loses it, and a failed one without it gains it. When they
            // already agree, nothing is written.
            if (cleaned == disabled.RemoteCleanupPending)
            {
                await UpdateAsync(
                    disabled,
                    row => row with { RemoteCleanupPending = !cleaned },
                    cancellationToken).ConfigureAwait(false);
            }

            return cleaned
                ? null
                : "Instant updates are off here. The CMS's definition could not be deleted ("
                  + (outcome.Detail ?? outcome.Status.ToString()) + "); retry, or delete it in the CMS.";
        }

        /// <summary>The store's managing extension.</summary>
        private IChangeSubscriptionExtension Extension(string storeId)
            => !string.IsNullOrWhiteSpace(storeId)
               && _extensions()?.Of<IChangeSubscriptionExtension>(storeId) is { } extension
                ? extension
                : throw new ContentWebhookRefusedException(404, "This store offers no instant updates.");

        // Update with a bounded retry: when the write loses, the row is re-read
        // and the change applied again, up to three attempts.
        private async Task<ContentWebhookSubscription?> UpdateAsync(
            ContentWebhookSubscription row,
            Func<ContentWebhookSubscription, ContentWebhookSubscription> change,
            CancellationToken cancellationToken)
        {
            var current = row;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // The cache is dropped after every attempt, written or not. A lost write means the
                // stored row differs from the cached one.
                var written = await _store.UpdateAsync(change(current), cancellationToken).ConfigureAwait(false);
                Invalidate();
                if (written is not null)
                {
                    return written;
                }

                // The row is re-read by subscription id, and the change is applied to that current
                // copy on the next pass. A null here means the row is gone, and the caller
                // receives null.
                current = await _store.GetAsync(row.SubscriptionId, cancellationToken).ConfigureAwait(false);
                if (current is null)
                {
                    return null;
                }
            }

            // Three lost writes in a row give null. Callers that need the row turn this into a
            // 409; the others ignore it.
            return null;
        }

        private static ContentWebhookSubscription? LiveOf(
            IReadOnlyList<ContentWebhookSubscription> rows, string storeId)
            => rows.FirstOrDefault(row => row.IsLive && string.Equals(row.StoreId, storeId, StringComparison.Ordinal));

        // The announce path's reader: the rows cached for half the
        // JournalingDelay, so the database is mostly off the request path.
        private async Task<IReadOnlyList<ContentWebhookSubscription>> CachedAsync(
            CancellationToken cancellationToken)
        {
            lock (_gate)
            {
                // The lock only guards the read of the cache. The refresh happens outside it, so
                // concurrent async readers may each hit the database.
                if (_cached is { } cached && _time.GetUtcNow() - cached.at < CacheLifetime)
                {
                    return cached.rows;
                }
            }

            try
            {
                return await RefreshAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // On a failed read the last cached rows answer, and none before the first success.
                // No live row yields the fast interval.
                _logger?.LogWarning(ex, "The instant-updates subscriptions could not be read; the fast revalidation applies.");
                lock (_gate)
                {
                    return _cached?.rows ?? Array.Empty<ContentWebhookSubscription>();
                }
            }
        }

        private IReadOnlyList<ContentWebhookSubscription> Cached()
        {
            (DateTimeOffset at, IReadOnlyList<ContentWebhookSubscription> rows)? snapshot;
            lock (_gate)
            {
                snapshot = _cached;
            }

            if (snapshot is { } cached && _time.GetUtcNow() - cached.at < CacheLifetime)
            {
                return cached.rows;
            }

            // A synchronous reader finds the cache expired: one refresh at a
            // time, re-checking the cache first; a failed read answers the
            // last rows.
            _refreshGate.Wait();
            try
            {
                lock (_gate)
                {
                    snapshot = _cached;
                }

                // Another synchronous reader may have refreshed while this one waited at the gate.
                // Its rows are used instead of a second database read.
                if (snapshot is { } fresh && _time.GetUtcNow() - fresh.at < CacheLifetime)
                {
                    return fresh.rows;
                }

                // The asynchronous refresh runs on the thread pool and is waited for from there,
                // so a synchronous caller never blocks on a continuation that needs its own
                // context. No caller token exists here, so the read cannot be cancelled.
                return Task.Run(() => RefreshAsync(CancellationToken.None)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "The instant-updates subscriptions could not be read; the last rows answer.");
                // The snapshot may be the one re-read under the refresh gate. Before the first
                // successful read it is null, and the answer is no rows.
                return snapshot?.rows ?? Array.Empty<ContentWebhookSubscription>();
            }
            finally
            {
                _refreshGate.Release();
            }
        }

        private async Task<IReadOnlyList<ContentWebhookSubscription>> RefreshAsync(CancellationToken cancellationToken)
        {
            var rows = await _store.ListAsync(cancellationToken).ConfigureAwait(false);
            // The draining stores are asked for only when some row is disabled. Otherwise the set
            // is empty, which has the same effect for Participates.
            var draining = rows.Any(row => row.State == ContentWebhookState.Disabled)
                ? (await _store.DrainingStoresAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();
            lock (_gate)
            {
                // The rows and the draining set are swapped together under the gate, so
                // Participates never pairs one read's rows with another read's draining set.
                _cached = (_time.GetUtcNow(), rows);
                _draining = draining;
            }

            return rows;
        }

        /// <summary>Drops the announce cache, so the next read goes to the
        /// store.</summary>
        internal void Forget() => Invalidate();

        private void Invalidate()
        {
            lock (_gate)
            {
                // The rows are kept but stamped with the minimum time, so the next read always
                // goes to the store. If that read fails, the readers can still answer these rows
                // instead of none.
                _cached = _cached is { } cached ? (DateTimeOffset.MinValue, cached.rows) : null;
            }
        }

        // The record's integration kind: the extension type's name, truncated
        // to 64 characters.
        private static string IntegrationKindOf(IChangeSubscriptionExtension extension)
        {
            var name = extension.GetType().Name;
            // Example: a 70-character type name keeps its first 64 characters.
            return name.Length <= 64 ? name : name[..64];
        }

        // The administrator's name or subject id — audit material, not a proof.
        private static string Describe(ActingSubject administrator)
            => administrator.UserName ?? administrator.SubjectId;

        private static string CallbackUrl(string callbackBase, Guid subscriptionId)
            => callbackBase.TrimEnd('/') + "/ixrovik/webhooks/" + subscriptionId.ToString("D");

        private static string ManualReason(ChangeSubscriptionOutcome outcome) => outcome.Status switch
        {
            ChangeSubscriptionStatus.Refused =>
                "The CMS did not let your account create the webhook (it needs the space admin role). Set it up by hand with the values below.",
            ChangeSubscriptionStatus.NotLinked =>
                "Your account is not linked to this CMS, so Ixrovik cannot create the webhook for you. Set it up by hand with the values below, or link your account and turn it on again.",
            _ => "The CMS could not create the webhook"
                 + (outcome.Detail is { } detail ? " (" + detail + ")" : string.Empty)
                 + ". Set it up by hand with the values below, or try again.",
        };

        /// <summary>The base a hosted target's callback is posted to: the
        /// configured public URL when set, otherwise the running request's
        /// origin — refused when that origin is a private or loopback host
        /// the CMS could not call.</summary>
        internal static string CallbackBase(HttpRequest request, string? configuredBaseUrl)
        {
            if (!string.IsNullOrWhiteSpace(configuredBaseUrl))
            {
                if (!Uri.TryCreate(configuredBaseUrl.Trim(), UriKind.Absolute, out var configured)
                    || configured.Scheme is not ("https" or "http"))
                {
                    throw new ContentWebhookRefusedException(
                        400, "Ixrovik:PublicBaseUrl is not an absolute http(s) URL.");
                }

                return configured.GetLeftPart(UriPartial.Authority) + configured.AbsolutePath.TrimEnd('/');
            }

            var host = request.Host.Host;
            if (string.IsNullOrWhiteSpace(host) || IsPrivateHost(host))
            {
                throw new ContentWebhookRefusedException(
                    400,
                    "This host is reached on a private address, which the CMS cannot call. Set Ixrovik:PublicBaseUrl to the public URL of this host.");
            }

            // Host.Value carries the port, and PathBase keeps the app's mount path.
            return request.Scheme + "://" + request.Host.Value + request.PathBase.Value?.TrimEnd('/');
        }

        /// <summary>True for the addresses an origin must not be: loopback,
        /// link-local and the private ranges, plus the host names that stand
        /// for them — a dotless name (a LAN hostname) included.</summary>
        internal static bool IsPrivateHost(string host)
        {
            // A name without a dot is taken as a LAN hostname. The colon test keeps IPv6 literals,
            // which have no dots, from matching here.
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
                || !host.Contains('.', StringComparison.Ordinal)
                    && !host.Contains(':', StringComparison.Ordinal))
            {
                return true;
            }

            // Bracketed IPv6 hosts such as "[::1]" are unwrapped before parsing.
            if (!IPAddress.TryParse(host.Trim('[', ']'), out var address))
            {
                // A dotted name that is not an address is accepted without resolving it.
                return false;
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                    || address.IsIPv6UniqueLocal
                    || (address.IsIPv4MappedToIPv6 && IsPrivateV4(address.MapToIPv4()));
            }

            return IsPrivateV4(address);
        }

        private static bool IsPrivateV4(IPAddress address)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10                                    // 10/8
                   || b[0] == 127                                // loopback
                   || (b[0] == 169 && b[1] == 254)               // link-local
                   || (b[0] == 172 && b[1] is >= 16 and <= 31)   // 172.16/12
                   || (b[0] == 192 && b[1] == 168)               // 192.168/16
                   || (b[0] == 100 && b[1] is >= 64 and <= 127)  // CGNAT
                   || b[0] == 0;
        }
    }
}
