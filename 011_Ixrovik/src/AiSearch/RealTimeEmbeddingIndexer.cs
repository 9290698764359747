/*
 * Keeps AI search embedding rows in step with content edits. Content-bus events put item addresses
 * into a debounced pending map, and a timer drains the due entries as one batch at a time. Each
 * batch reads the embedding generations once, builds every item's text, image payload and hash
 * serially, then sends the built content concurrently to each usable generation and stores one
 * vector per generation. The generations are read again after the batch; a change re-queues the
 * batch's items and deletes orphaned generations. Failed items get an exponential backoff, and a
 * one-off sweep at start removes rows of stores that are not indexed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.CSharp;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Export;
using Ixrovik.Hosting;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Changes;
using Ixrovik.Settings;
using SharpToken;
using Ixrovik.Search;
using Ixrovik.Utils;
using Ixrovik.Ai;
using Ixrovik.Operations;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Start subscribes to the bus and creates the poll timer. FlushItemAsync and
    /// PurgeExcludedStoresAsync do not check whether Start ran, so they also work without it.
    /// </summary>
    public class RealTimeEmbeddingIndexer
    {
        /// <summary>
        /// Passed with EmbeddingTables to every background-work-gate call, so the gate decides, and
        /// logs, per worker name.
        /// </summary>
        private const string WorkerName = "RealTimeEmbeddingIndexer";
        /// <summary>
        /// The tables the gate is asked about before repository work, and again when it classifies
        /// an exception as a setup problem.
        /// </summary>
        private static readonly string[] EmbeddingTables = new[]
        {
            "[dbo].[Ixrovik.Embeddings]",
            "[dbo].[Ixrovik.EmbeddingRequests]",
            "[dbo].[Ixrovik.EmbeddingBatches]",
        };
        /// <summary>
        /// An item that fails this many times in a row is not re-queued. Only a new enqueue or a
        /// flush clears its count.
        /// </summary>
        private const int MaxRetryAttempts = 5;
        /// <summary>
        /// Size of the static description semaphore: at most two image descriptions run at once
        /// across every indexer instance in the process.
        /// </summary>
        private const int MaxParallelImageDescriptions = 2;
        /// <summary>
        /// Upper bound for CalculateRetryBackoff. The doubling reaches 960 s at the fifth failure
        /// and is cut to 900 s here.
        /// </summary>
        private static readonly TimeSpan MaxRetryBackoff = TimeSpan.FromMinutes(15);
        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly ImageDescriptionService _imageDescriptionService;
        private readonly IEmbeddingAffectedPagesResolver? _affectedPagesResolver;
        private readonly IPageEmbeddingTextBuilder _pageEmbeddingTextBuilder;
        private readonly IEmbeddingGenerationResolver _generationResolver;
        private readonly ITraceLog _traceLog;
        private readonly DatabaseBackedBackgroundWorkGate? _backgroundWorkGate;
        private readonly IContentEventBus _contentEvents;
        private readonly IMediaEditor? _mediaEditor;
        private readonly RealTimeEmbeddingIndexerOptions _options;
        private readonly IReadOnlyList<IEmbeddingStoreExclusion> _storeExclusions;
        /// <summary>
        /// Created only by Start once the Enabled check passed. It fires PollPendingItems every
        /// PollInterval.
        /// </summary>
        private System.Threading.Timer? _pollTimer;
        /// <summary>
        /// Guards Start against subscribing and creating the timer twice. It stays false when the
        /// options disable the indexer.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Holds 0 or 1 and is flipped with Interlocked, so overlapping timer ticks never run two
        /// batches at once.
        /// </summary>
        private int _isProcessing;
        private static readonly SemaphoreSlim _descriptionSemaphore = new(MaxParallelImageDescriptions);
        /// <summary>
        /// Shared tokenizer for the cl100k_base encoding. It counts and cuts the chosen text to the
        /// input-token budget.
        /// </summary>
        private static readonly GptEncoding _tokenEncoding = GptEncoding.GetEncoding("cl100k_base");
        /// <summary>
        /// Five, the number of IndexOutcome values. The outcome counter array has one extra slot at
        /// this index for failures.
        /// </summary>
        private static readonly int IndexOutcomeCount = Enum.GetValues(typeof(IndexOutcome)).Length;

        /// <summary>
        /// Handles returned by the bus subscriptions made in Start.
        /// </summary>
        private readonly List<IDisposable> _contentEventSubscriptions = new();
        /// <summary>
        /// Key is the item address; value is the UTC time of its latest enqueue. Each new event for
        /// an item pushes its quiet period back.
        /// </summary>
        private readonly ConcurrentDictionary<ContentItemAddress, DateTime> _pendingItems = new();
        /// <summary>
        /// Reset at the start of each batch, summed from every send, and reported by LogBatch.
        /// </summary>
        private int _batchEmbeddingCalls;
        /// <summary>
        /// Backoff state of items whose build or send threw. An entry is removed when the item is
        /// enqueued anew, stores a vector, is flushed or is deleted.
        /// </summary>
        private readonly ConcurrentDictionary<ContentItemAddress, RetryState> _retryStates = new();

        /// <summary>
        /// Only the first seven arguments are required. Options fall back to host settings,
        /// exclusions to the registered set, the bus to the shared instance, and the generation
        /// resolver to one built from the same repository, settings and log.
        /// </summary>
        public RealTimeEmbeddingIndexer(
            IEmbeddingRepository embeddingRepository,
            IxrovikSettings ixrovikSettings,
            ImageDescriptionService imageDescriptionService,
            IEmbeddingProviderFactory providerFactory,
            IEmbeddingAffectedPagesResolver? affectedPagesResolver,
            IPageEmbeddingTextBuilder pageEmbeddingTextBuilder,
            ITraceLog traceLog,
            DatabaseBackedBackgroundWorkGate? backgroundWorkGate = null,
            IEmbeddingGenerationResolver? generationResolver = null,
            IMediaEditor? mediaEditor = null,
            IContentEventBus? contentEvents = null,
            RealTimeEmbeddingIndexerOptions? options = null,
            IEnumerable<IEmbeddingStoreExclusion>? storeExclusions = null)
        {
            _options = options ?? ReadOptionsFromSettings();
            // A supplied empty sequence becomes an empty list and means no exclusions. Only a null
            // argument falls back to the registered exclusions.
            var exclusions = storeExclusions?.ToList();
            _storeExclusions = exclusions ?? EmbeddingIndexScope.Registered();
            _embeddingRepository = embeddingRepository;
            _ixrovikSettings = ixrovikSettings;
            _imageDescriptionService = imageDescriptionService;
            _providerFactory = providerFactory;
            _affectedPagesResolver = affectedPagesResolver;
            _pageEmbeddingTextBuilder = pageEmbeddingTextBuilder;
            _traceLog = traceLog;
            _backgroundWorkGate = backgroundWorkGate;
            // The optional argument goes through NativeAdapterAccess.Resolve. BuildItemContent
            // uses the result whenever a language version is image media.
            _mediaEditor = NativeAdapterAccess.Resolve<IMediaEditor>(mediaEditor, "Native media editing");
            _contentEvents = contentEvents ?? ContentEventBus.Instance;
            _generationResolver = generationResolver ?? new EmbeddingGenerationResolver(embeddingRepository, ixrovikSettings, traceLog);
        }

        /// <summary>
        /// Hands the four raw setting strings, each empty when unset, to
        /// RealTimeEmbeddingIndexerOptions.Parse. PollInterval and MaxInFlight are not among the
        /// settings read here.
        /// </summary>
        private static RealTimeEmbeddingIndexerOptions ReadOptionsFromSettings()
        {
            return RealTimeEmbeddingIndexerOptions.Parse(
                HostSettings.GetSetting("Ixrovik.RealTimeEmbeddings.Enabled", string.Empty),
                HostSettings.GetSetting("Ixrovik.RealTimeEmbeddings.MaxParallelism", string.Empty),
                HostSettings.GetSetting("Ixrovik.RealTimeEmbeddings.QuietPeriodSeconds", string.Empty),
                HostSettings.GetSetting("Ixrovik.RealTimeEmbeddings.MaxConcurrentRequests", string.Empty));
        }

        public void Start()
        {
            if (_isRunning)
            {
                return;
            }

            // The purge starts before the Enabled check, so rows of stores that are not indexed
            // are swept even when real-time indexing is off.
            StartExcludedStorePurge();
            if (!_options.Enabled)
            {
                _traceLog.Info<RealTimeEmbeddingIndexer>("Real-time embedding indexer is disabled by setting Ixrovik.RealTimeEmbeddings.Enabled. Run an index rebuild after enabling it again.");
                return;
            }

            _isRunning = true;
            // All three subscriptions use the invalidation phase. Their handles are kept in the
            // subscription list.
            _contentEventSubscriptions.Add(_contentEvents.Subscribe<ContentItemEvent>(ContentEventPhase.Invalidation, ItemEvent));
            _contentEventSubscriptions.Add(_contentEvents.Subscribe<ContentItemDeletingEvent>(ContentEventPhase.Invalidation, ItemDeleting));
            // A store-wide invalidation changes the subtree without emitting per-item events, so nothing re-keys that
            // subtree's embedding rows. Surface it instead of leaving the stale rows unexplained; the rows are
            // re-evaluated from content only when their items change again or on a rebuild.
            _contentEventSubscriptions.Add(_contentEvents.Subscribe<ContentStoreInvalidatedEvent>(ContentEventPhase.Invalidation, invalidated =>
            {
                if (invalidated != null && IndexesStore(invalidated.StoreName))
                {
                    _traceLog.Warn<RealTimeEmbeddingIndexer>($"Store {invalidated.StoreName} raised a store-wide invalidation ({invalidated.Invalidation.Reason}): its AI search rows may be stale until its items change again or the index is rebuilt.");
                }
            }));

            // The first tick comes one PollInterval after Start and repeats at that interval
            // however long a batch takes. ProcessPendingAsync drops the ticks that overlap a
            // running batch.
            _pollTimer = new System.Threading.Timer(PollPendingItems, null, _options.PollInterval, _options.PollInterval);
            _traceLog.Info<RealTimeEmbeddingIndexer>($"Started real-time embedding indexer (quietPeriod={_options.QuietPeriod.TotalSeconds}s, pollInterval={_options.PollInterval.TotalSeconds}s, maxParallelism={_options.MaxParallelism}, maxConcurrentRequests={_options.MaxConcurrentRequests}).");
        }

        /// <summary>
        /// Deletes every embedding row whose store is no longer indexed for AI search: an exclusion registered
        /// after a rebuild, or a store that disappeared.
        /// </summary>
        /// <remarks>Runs once per process from Start, off the startup path.</remarks>
        internal Task? ExcludedStorePurge { get; private set; }

        /// <summary>
        /// Starts at most once per instance: a second Start finds the task already set and does not
        /// sweep again. Task.Run keeps the repository calls off the caller's thread.
        /// </summary>
        private void StartExcludedStorePurge()
        {
            if (ExcludedStorePurge != null)
            {
                return;
            }
            // The sweep handles and logs its own failures instead of failing this start.
            ExcludedStorePurge = Task.Run(PurgeExcludedStoresAsync);
        }

        /// <summary>
        /// Returns the number of rows deleted, or 0 when no exclusions are registered, when the
        /// gate refuses, or when anything throws. For example, if stores A and B have rows and B is
        /// excluded, only B's rows go and B's deleted count is returned.
        /// </summary>
        internal async Task<int> PurgeExcludedStoresAsync()
        {
            if (_storeExclusions.Count == 0)
            {
                return 0;
            }

            try
            {
                // A refusal by the gate ends the sweep with 0 before any repository call.
                if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                {
                    return 0;
                }

                var removed = 0;
                var stores = await _embeddingRepository.GetEmbeddedStoresAsync();
                // A null store list is treated as empty. Blank store names are skipped rather than
                // passed to the repository.
                foreach (var store in stores ?? Array.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(store) || IndexesStore(store))
                    {
                        continue;
                    }

                    var deleted = await _embeddingRepository.RemoveStoreEmbeddingsAsync(store);
                    removed += deleted;
                    _traceLog.Info<RealTimeEmbeddingIndexer>($"Removed {deleted} embedding row(s) of store {store}: the store is not indexed for AI search.");
                }

                return removed;
            }
            catch (Exception ex)
            {
                // The gate absorbs exceptions it recognises as setup problems and logs the others.
                // Without a gate, the trace log records the error. Every path returns 0, so the
                // purge task completes with 0 instead of faulting on these errors.
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                    {
                        return 0;
                    }

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return 0;
                }

                _traceLog.Error<RealTimeEmbeddingIndexer>("Failed to remove the embeddings of stores that are not indexed.", ex);
                return 0;
            }
        }

        /// <summary>
        /// Builds and embeds a single item immediately, bypassing the poller.
        /// </summary>
        public async Task FlushItemAsync(string contentStore, Guid itemId)
        {
            // Validation runs before the queues are touched.
            EmbeddingRepository.ValidateStore(contentStore);
            var address = new ContentItemAddress(contentStore, itemId);
            // Dropping the queued entry and the retry state first means a flush resets backoff,
            // and the timer does not embed the item again for the same change.
            _pendingItems.TryRemove(address, out _);
            _retryStates.TryRemove(address, out _);

            if (!IndexesStore(contentStore))
            {
                _traceLog.Warn<RealTimeEmbeddingIndexer>($"Skipping item {itemId}: store {contentStore} is not indexed.");
                return;
            }

            // Unlike the timer path, this method neither asks the background work gate nor catches
            // exceptions. Repository, provider and generation-check failures reach the caller.
            var snapshot = await ResolveSnapshotAsync();
            if (!snapshot.IsConfigured)
            {
                _traceLog.Warn<RealTimeEmbeddingIndexer>($"Skipping item {itemId}: embeddings provider or model is not configured.");
                return;
            }

            // A null build, meaning the item is missing or has no text, skips the send but still
            // runs the generation check.
            var built = BuildItemContent(address, snapshot, out _);
            if (built != null)
            {
                await SendBuiltAsync(built);
            }
            // Checks the generations for this one address. If they changed during the flush, the
            // item goes back on the queue already past its quiet period.
            await ReconcileGenerationChangeAsync(snapshot, new[] { address });
        }

        /// <summary>
        /// Stores excluded from AI search are skipped when an item changes: no embedding rows are written for them,
        /// and rows left over from an earlier inclusion are removed by the excluded-store purge.
        /// </summary>
        private bool IndexesStore(string contentStore)
        {
            return EmbeddingIndexScope.Indexes(contentStore, _storeExclusions);
        }

        /// <summary>
        /// Every failure inside is logged and not rethrown to the bus. The order is: validate the
        /// store, leave deleting events to ItemDeleting, skip stores that are not indexed, handle
        /// deletes, and otherwise queue the item, its pages and any move referrers.
        /// </summary>
        private void ItemEvent(ContentItemEvent contentEvent)
        {
            try
            {
                // The event's DatabaseName is the store name used for every address built from
                // this event.
                var store = contentEvent.DatabaseName;
                EmbeddingRepository.ValidateStore(store);
                // The deleting phase is handled by ItemDeleting.
                if (contentEvent is ContentItemDeletingEvent)
                {
                    return;
                }
                if (!IndexesStore(store))
                {
                    return;
                }
                if (contentEvent is ContentItemDeletedEvent deleted)
                {
                    // The rows of every deleted item are removed directly; the referrers the event carries are queued.
                    IReadOnlyList<Guid> localSubtreeIds = deleted.SubtreeIds.Count > 0
                        ? deleted.SubtreeIds
                        : new[] { deleted.ItemId };
                    // A delete with an empty SubtreeIds list is treated as a one-item subtree
                    // holding ItemId. For each id, the rows are removed in the background and any
                    // queued build or backoff is dropped, so a pending entry cannot re-embed a
                    // deleted item.
                    foreach (var id in localSubtreeIds)
                    {
                        var deletedAddress = new ContentItemAddress(store, id);
                        RemoveDeletedItem(deletedAddress);
                        _pendingItems.TryRemove(deletedAddress, out _);
                        _retryStates.TryRemove(deletedAddress, out _);
                    }
                    // Referrers are queued in the same store as the deleted item.
                    EnqueueEventCarriedReferrers(store, deleted.ReferrerIds);
                    return;
                }

                // Returns null for an item that is no longer found or resolves into another store.
                // Such an item is still queued below, and BuildItemContent then reports it as
                // Missing.
                var item = ResolveItem(contentEvent);
                // Items rejected by the registered export filters are not queued. The filters are
                // fetched from ServiceLocator on every event.
                if (item != null && ItemExportTraversal.ShouldSkipRow(item, ServiceLocator.ServiceProvider.GetServices<IItemExportFilter>()))
                {
                    return;
                }
                EnqueueItemForIndexing(new ContentItemAddress(store, contentEvent.ItemId));

                // Items embed their referencing pages' layouts, so a changed item also refreshes every page that
                // references it.
                if (item != null)
                {
                    // The affected pages are resolved in the background; EnqueueAffectedPages
                    // returns at once.
                    EnqueueAffectedPages(item.Reference);
                }

                // A move carries the items whose relationships broke at the source and materialised at the target;
                // their pages' layouts embed the moved item without the item itself changing.
                if (contentEvent is ContentItemMovedEvent moved)
                {
                    EnqueueEventCarriedReferrers(store, moved.ReferrerIds);
                }

                // The debug message is built only when tracing is on.
                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log =>
                    log.Debug($"Queued item {contentEvent.ItemId} for real-time embedding indexing."));
            }
            catch (Exception ex)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>("Failed to enqueue item for real-time embedding indexing.", ex);
            }
        }

        /// <summary>
        /// Runs before the item is gone, so the item, its referrers and its parent can still be
        /// resolved. It only queues work: row removal happens when the deleted event reaches
        /// ItemEvent.
        /// </summary>
        private void ItemDeleting(ContentItemDeletingEvent contentEvent)
        {
            try
            {
                var store = contentEvent.DatabaseName;
                EmbeddingRepository.ValidateStore(store);
                if (!IndexesStore(store))
                {
                    return;
                }

                // A deliberate delete refreshes the pages of the item itself; otherwise the referrers the event
                // enumerated are captured here, before the rows disappear.
                if (contentEvent.Origin == ContentEventOrigin.User)
                {
                    // Only a user-originated delete tries the item's own pages.
                    var deliberate = ResolveItem(contentEvent);
                    if (deliberate != null)
                    {
                        EnqueueAffectedPages(deliberate.Reference);
                        // A user delete of a resolvable item stops here, so the event's referrers
                        // and the parent are not queued.
                        return;
                    }
                }

                // A non-null but empty list still counts as enumerated. It queues nothing and does
                // not fall back to the parent.
                bool referrerIdsEnumerated = contentEvent.ReferrerIds != null;
                if (referrerIdsEnumerated)
                {
                    EnqueueEventCarriedReferrers(store, contentEvent.ReferrerIds);
                    return;
                }

                // Without enumerated referrers, the parent and the pages referencing it are refreshed instead.
                if (contentEvent.ParentId == Guid.Empty)
                {
                    // Guid.Empty as ParentId means there is no parent to refresh.
                    return;
                }

                // The parent's pages are queued only when the parent resolves into the same store.
                // The parent itself is queued either way; BuildItemContent marks it Missing if it
                // cannot be found.
                var parent = ContractBrowseTree.Describe(store, contentEvent.ParentId);
                if (parent != null
                    && string.Equals(parent.Reference.StoreId, store, StringComparison.Ordinal))
                {
                    EnqueueAffectedPages(parent.Reference);
                }

                EnqueueItemForIndexing(new ContentItemAddress(store, contentEvent.ParentId));
            }
            catch (Exception ex)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>("Failed to resolve affected pages for a deleting item.", ex);
            }
        }

        /// <summary>
        /// The ordinal comparison rejects a stub whose reference names another store than the
        /// event, including a difference only in case. For example, event store "A" against stub
        /// store "a" gives null.
        /// </summary>
        internal ContentStub? ResolveItem(ContentItemEvent contentEvent)
        {
            var contentStore = contentEvent.DatabaseName;
            var itemId = contentEvent.ItemId;
            var stub = ContractBrowseTree.Describe(contentStore, itemId);
            return stub != null
                && string.Equals(stub.Reference.StoreId, contentStore, StringComparison.Ordinal)
                    ? stub
                    : null;
        }

        /// <summary>
        /// A null list leaves the queue untouched. Each referrer is queued in the store passed in.
        /// </summary>
        private void EnqueueEventCarriedReferrers(string contentStore, IReadOnlyList<Guid>? referrerIds)
        {
            if (referrerIds == null)
            {
                return;
            }
            foreach (var referrerId in referrerIds)
            {
                EnqueueItemForIndexing(new ContentItemAddress(contentStore, referrerId));
            }
        }

        /// <summary>
        /// Runs as a background task, so the bus handler does not wait for the database. It calls
        /// the removal overload without a generation id, unlike the per-generation removal in
        /// StoreAsync. Gate and error handling follow the same pattern as the purge.
        /// </summary>
        private void RemoveDeletedItem(ContentItemAddress itemId)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                    {
                        return;
                    }

                    await _embeddingRepository.RemoveEmbeddingsAsync(itemId.StoreId, itemId.ItemId);
                }
                catch (Exception ex)
                {
                    if (_backgroundWorkGate != null)
                    {
                        if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                        {
                            return;
                        }

                        _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                        return;
                    }

                    _traceLog.Error<RealTimeEmbeddingIndexer>($"Failed to remove embeddings for deleted item {itemId}.", ex);
                }
            });
        }

        private void EnqueueAffectedPages(ContentRef item)
        {
            // Nothing is resolved without a resolver, for a null reference, or for a store the
            // browse tree reports as carrying no page layouts.
            if (_affectedPagesResolver == null || item == null)
            {
                return;
            }

            if (ContractBrowseTree.CarriesNoPageLayouts(item.StoreId))
            {
                return;
            }

            // SuppressFlow keeps the event handler's ExecutionContext, including AsyncLocal
            // values, out of the background task. Disposing the returned control restores flow and
            // must happen on the same thread, which is why nothing is awaited inside this using.
            using (ExecutionContext.SuppressFlow())
            {
                _ = Task.Run(() => EnqueueAffectedPagesAsync(item));
            }
        }

        private async Task EnqueueAffectedPagesAsync(ContentRef item)
        {
            try
            {
                // The resolver is not null here because EnqueueAffectedPages checked it before
                // starting this task. Each returned page is queued in the item's store.
                var pages = await _affectedPagesResolver!.ResolveAffectedPageIdsAsync(item).ConfigureAwait(false);
                foreach (var pageId in pages)
                {
                    EnqueueItemForIndexing(new ContentItemAddress(item.StoreId, pageId));
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>($"Failed to resolve the pages affected by {item.ItemId}.", ex);
            }
        }

        /// <summary>
        /// The returned task is discarded because ProcessPendingAsync catches its own errors. The
        /// timer thread is released at the first await.
        /// </summary>
        private void PollPendingItems(object? state)
        {
            _ = ProcessPendingAsync();
        }

        /// <summary>
        /// Takes every queued item whose quiet period and retry backoff have passed, and builds and sends them as one
        /// batch. Only one batch runs at a time.
        /// </summary>
        private async Task ProcessPendingAsync()
        {
            // A tick that arrives while a batch runs finds 1 and returns. The finally block sets
            // the flag back to 0.
            if (Interlocked.CompareExchange(ref _isProcessing, 1, 0) != 0)
            {
                return;
            }

            try
            {
                if (_pendingItems.IsEmpty)
                {
                    return;
                }

                if (_backgroundWorkGate != null && !_backgroundWorkGate.CanRun(WorkerName, EmbeddingTables))
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // Due keys are collected against a single now. For example, with a 5 s quiet
                // period, an item queued at 10:00:00 is not due at 10:00:04. At 10:00:06 it is due
                // unless its retry time is later.
                var due = _pendingItems
                    .Where(kvp => IsDueForProcessing(kvp.Key, kvp.Value, now))
                    .Select(kvp => kvp.Key)
                    .ToList();
                if (due.Count == 0)
                {
                    return;
                }

                var stopwatch = Stopwatch.StartNew();
                // The generations are read once per batch, and every item in the batch is built
                // and sent against this snapshot.
                var snapshot = await ResolveSnapshotAsync();
                // Items leave the queue only after the snapshot read succeeded. If that read
                // throws, they stay queued for the next tick.
                foreach (var itemId in due)
                {
                    _pendingItems.TryRemove(itemId, out _);
                }

                // One counter per outcome, and a last one for failures.
                var outcomes = new int[IndexOutcomeCount + 1];
                // Resetting here is consistent because only one batch runs at a time.
                Interlocked.Exchange(ref _batchEmbeddingCalls, 0);
                // The due items were already removed and are not re-queued here. They come back
                // only with a later event or a flush.
                if (!snapshot.IsConfigured)
                {
                    outcomes[(int)IndexOutcome.NotConfigured] = due.Count;
                    _traceLog.Warn<RealTimeEmbeddingIndexer>($"Skipping {due.Count} item(s): embeddings provider or model is not configured.");
                    LogBatch(due.Count, stopwatch, outcomes, snapshot, null, null);
                    return;
                }

                // The callbacks run concurrently, so every counter is raised with Interlocked. A
                // null build counts its Missing or NoText outcome right away. Stored and Unchanged
                // are counted only by the send callback. A thrown exception counts in the failure
                // slot and starts that item's backoff.
                var stats = await RealTimeIndexingPipeline.RunAsync<ContentItemAddress, BuiltItem>(
                    due,
                    _options.MaxParallelism,
                    _options.MaxConcurrentRequests,
                    _options.MaxInFlight,
                    itemId =>
                    {
                        var built = BuildItemContent(itemId, snapshot, out var outcome);
                        if (built == null)
                        {
                            Interlocked.Increment(ref outcomes[(int)outcome]);
                        }
                        return built;
                    },
                    async (itemId, built) =>
                    {
                        var outcome = await SendBuiltAsync(built);
                        Interlocked.Increment(ref outcomes[(int)outcome]);
                    },
                    (itemId, ex) =>
                    {
                        Interlocked.Increment(ref outcomes[IndexOutcomeCount]);
                        HandleIndexFailure(itemId, ex);
                    });
                // The wrapper never throws, so a failed generation check cannot skip the batch log
                // line.
                var change = await ReconcileAfterBatchAsync(snapshot, due);
                LogBatch(due.Count, stopwatch, outcomes, snapshot, stats, change);
            }
            catch (Exception ex)
            {
                // Same handling as the purge: the gate absorbs setup exceptions and logs others;
                // without a gate the trace log records the error.
                if (_backgroundWorkGate != null)
                {
                    if (_backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
                    {
                        return;
                    }

                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return;
                }

                _traceLog.Error<RealTimeEmbeddingIndexer>("Unhandled error while processing pending real-time embedding items.", ex);
            }
            finally
            {
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }

        /// <summary>
        /// A failed check of the generations after a batch is logged and does not fail the batch.
        /// </summary>
        private async Task<GenerationChange?> ReconcileAfterBatchAsync(
            GenerationSnapshot snapshot, IReadOnlyCollection<ContentItemAddress> itemIds)
        {
            try
            {
                return await ReconcileGenerationChangeAsync(snapshot, itemIds);
            }
            catch (Exception ex)
            {
                _traceLog.Warn<RealTimeEmbeddingIndexer>("Could not check the embedding generations after a real-time batch.", ex);
                return null;
            }
        }

        private void LogBatch(
            int itemCount, Stopwatch stopwatch, int[] outcomes, GenerationSnapshot snapshot, PipelineStats? stats, GenerationChange? change)
        {
            // The note is added only for a non-null change that reports Changed. Its re-queued
            // count is the whole batch.
            var changeNote = change != null && change.Changed
                ? $"; generation change: {itemCount} re-queued, {change.OrphanedGenerationIds.Count} deleted generation(s) swept"
                : string.Empty;
            // Outcome slots are read by enum value, and failures at IndexOutcomeCount. Null
            // pipeline stats print as zeros. The still-queued count includes anything enqueued
            // during the batch.
            _traceLog.Info<RealTimeEmbeddingIndexer>($"Real-time embedding batch: {itemCount} item(s) in {stopwatch.ElapsedMilliseconds} ms "
                + $"(stored {outcomes[(int)IndexOutcome.Stored]}, unchanged {outcomes[(int)IndexOutcome.Unchanged]}, "
                + $"no text {outcomes[(int)IndexOutcome.NoText]}, missing {outcomes[(int)IndexOutcome.Missing]}, "
                + $"not configured {outcomes[(int)IndexOutcome.NotConfigured]}, failed {outcomes[IndexOutcomeCount]}); "
                + $"generations {snapshot.Configs.Count}, request groups {snapshot.RequestGroups.Count}, embedding calls {Volatile.Read(ref _batchEmbeddingCalls)}; "
                + $"peak cpu {stats?.PeakBuilding ?? 0} of {_options.MaxParallelism}, peak requests {stats?.PeakSending ?? 0} of {_options.MaxConcurrentRequests}; "
                + $"cpu {stats?.BuildMilliseconds ?? 0L} ms, requests {stats?.SendMilliseconds ?? 0L} ms; {_pendingItems.Count} still queued{changeNote}.");
        }

        /// <summary>
        /// The generations the current configuration selects, or none when nothing is configured.
        /// </summary>
        private async Task<GenerationSnapshot> ResolveSnapshotAsync()
        {
            // Uses the same consistent read as the post-batch check in
            // ReconcileGenerationChangeAsync, so the two reads can be compared.
            var generations = await _embeddingRepository.GetGenerationsConsistentAsync();
            // Only id and status go to the policy. The chosen target ids are then mapped back to
            // their full rows.
            var selection = GenerationSnapshotPolicy.Select(
                generations.Select(g => new GenerationRow(g.GenerationId, g.Status)));
            var targets = selection.TargetIds.Select(id => generations.First(g => g.GenerationId == id)).ToList();
            if (selection.IsLegacyFallback)
            {
                // The legacy fallback adds a synthetic generation 0 marked active, and it is
                // resolved like any other row.
                targets.Add(new() { GenerationId = 0, Status = "active" });
            }

            var configs = new List<EmbeddingGenerationConfig>();
            foreach (var generation in targets)
            {
                var config = await _generationResolver.ResolveAsync(generation);
                // Targets whose config is null or unusable are dropped. If none remain,
                // IsConfigured is false and the batch skips every item.
                if (config != null && config.IsUsable)
                {
                    configs.Add(config);
                }
            }
            // The input-token budget is read from settings once per snapshot and shared by every
            // item built against it.
            return new GenerationSnapshot(selection, configs, _ixrovikSettings.GetEmbeddingsMaxInputTokens());
        }

        /// <summary>
        /// Re-reads the generations after a batch ran and compares them to the read taken before it.
        /// On a change the items are queued again, since their rows may have been embedded for targets that no
        /// longer apply, and the generations left orphaned are deleted.
        /// A change is logged and is not an error.
        /// </summary>
        private async Task<GenerationChange?> ReconcileGenerationChangeAsync(
            GenerationSnapshot snapshot, IReadOnlyCollection<ContentItemAddress> itemIds)
        {
            // Consistent: an interleaved read could report a generation as orphaned, and the sweep below would
            // delete its rows on a change that never happened.
            var afterI = await _embeddingRepository.GetGenerationsConsistentAsync();
            // Compares the selection taken before the batch with the rows read now.
            var change = GenerationSnapshotPolicy.Compare(
                snapshot.Selection, afterI.Select(g => new GenerationRow(g.GenerationId, g.Status)));
            // When nothing changed, the queue and the generations are left untouched.
            if (!change.Changed)
            {
                return change;
            }

            // The quiet period is already behind the items: they leave on the next round.
            var queueSince = DateTime.UtcNow - _options.QuietPeriod;
            // TryAdd keeps any entry a newer event added meanwhile, so that entry's later quiet
            // period wins. For example, with a 5 s quiet period at 12:00:10, the stamp is 12:00:05
            // and the item is due on the next tick, unless its retry backoff is still running.
            foreach (var id in itemIds)
            {
                _pendingItems.TryAdd(id, queueSince);
            }
            // Orphaned generations are deleted one at a time after the re-queue. A throw here
            // propagates, and the batch path's wrapper turns it into a warning.
            foreach (var deletedId in change.OrphanedGenerationIds)
            {
                await _embeddingRepository.DeleteGenerationAsync(deletedId);
            }
            _traceLog.Info<RealTimeEmbeddingIndexer>($"Real-time embedding targets changed during the batch ({snapshot.Selection.Epoch}): "
                + $"{itemIds.Count} item(s) queued again, {change.OrphanedGenerationIds.Count} deleted generation(s) swept.");
            return change;
        }

        /// <summary>
        /// The serial half of embedding a single item: decides whether it is embeddable at all, picks the
        /// single best language, derives the image payload, sizes the text to the model budget and hashes the
        /// finished content.
        /// </summary>
        private BuiltItem? BuildItemContent(
            ContentItemAddress address,
            GenerationSnapshot snapshot,
            out IndexOutcome finishedOutcome)
        {
            // Unchanged is only a placeholder. Each null return sets Missing or NoText, and a
            // successful build leaves the outcome unused.
            finishedOutcome = IndexOutcome.Unchanged;
            var itemId = address.ItemId;
            var contentStore = address.StoreId;
            // Image bytes are read only when at least one generation in the snapshot supports
            // images.
            var indexImages = snapshot.NeedsImagePayload;

            ContentStub? content;
            string? bestLanguage = null;
            string? bestText = null;
            string? imageDataUrl = null;
            var modelMaxTokens = snapshot.MaxInputTokens;
            string? placeLog = null;

            // Resolving the item, its language texts and the image blob all run inside the embedding build scope
            // and at the system store.
            string? imageMediaId = null;
            // Whether any language version is an image media item.
            var hasMedia = false;
            // The media items whose description is generated: only the item's own versions, not an unversioned
            // fallback.
            var referencedMedia = new List<ContentRef>();
            // Both scopes are disposed before the token counting and hashing below, which need no
            // content access.
            using (IDisposable itemTrace = EmbeddingBuildScope.Begin())
            using (SystemContentScope.Enter())
            {
                // Uses the same same-store check as ResolveItem, with the same ordinal comparison.
                content = ContractBrowseTree.Describe(contentStore, itemId);
                if (content == null || !string.Equals(content.Reference.StoreId, contentStore, StringComparison.Ordinal))
                {
                    _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log =>
                        log.Debug($"Skipping item {itemId}: item is unavailable in {contentStore}."));
                    finishedOutcome = IndexOutcome.Missing;
                    return null;
                }
                placeLog = content.Place;

                // Distinct removes repeated languages before the plan is selected.
                var languagePlan = EmbeddingLanguageVersions.Select(contentStore, itemId,
                    EmbeddingTextContentResolver.GetEmbeddingLanguages(content.Reference).Distinct());

                // Pick the single best language: the one with the longest searchable text.
                int bestScore = -1;
                // Starting at -1 lets any non-blank text win first. For example, en with 120
                // characters, de with 150 and fr with 150 picks de: fr ties and does not replace
                // it.
                foreach (var v in languagePlan.Items)
                {
                    // Any image version sets hasMedia. Descriptions are queued only for versions
                    // that are not an unversioned fallback.
                    if (Helper.IsImageMediaItem(v))
                    {
                        hasMedia = true;
                        if (!languagePlan.IsUnversionedFallback)
                        {
                            referencedMedia.Add(v.Reference);
                        }
                    }
                    var text = EmbeddingTextContentResolver.GetTextForEmbeddingItem(v, _pageEmbeddingTextBuilder);

                    // Strict > keeps the first language of equal size, so the choice stays deterministic.
                    if (!string.IsNullOrWhiteSpace(text) && text!.Length > bestScore)
                    {
                        bestScore = text.Length;
                        bestLanguage = v.Reference.Locale;
                        bestText = text;
                    }
                }

                if (hasMedia)
                {
                    // Media info is read once for the item itself, not per language. The BlobId is
                    // formatted with "D" as hyphenated digits without braces, and a null media
                    // result leaves the id null.
                    var media = _mediaEditor!.GetMediaInfo(content.Reference.StoreId, content.Reference.ItemId);
                    imageMediaId = media?.BlobId.ToString("D");
                    if (indexImages)
                    {
                        try
                        {
                            // The serializer's result gets the PNG data-URL prefix prepended here.
                            // The two out values are discarded.
                            var dataUrl = ImageSerializer.GetScaledBase64Image(content.Reference.StoreId, content.Reference.ItemId, out _, out _, 512, _mediaEditor);
                            imageDataUrl = "data:image/png;base64," + dataUrl;
                        }
                        catch (Exception ex)
                        {
                            // On failure a warning is added and imageDataUrl stays null. The
                            // text-only path and the full token budget are then used, while the
                            // hash stays image-based because hasMedia is still true.
                            EmbeddingIndexBuilder.AddEmbeddingWarning($"Could not read image for '{placeLog ?? itemId.ToString()}' - indexed by text only. {ex.Message}");
                        }
                    }
                }
            }

            // An item without text is skipped as NoText even when an image was read.
            if (string.IsNullOrWhiteSpace(bestText))
            {
                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log =>
                    log.Debug($"Skipping item {itemId}: no searchable text content was produced."));
                finishedOutcome = IndexOutcome.NoText;
                return null;
            }

            // An image payload shrinks the text budget so the whole request stays within the model context.
            var maxTokens = imageDataUrl != null
                ? Math.Max(1, modelMaxTokens - 258)
                : modelMaxTokens;

            // An image payload reserves 258 tokens: a budget of 1000 becomes 742. A 900-token text
            // is then cut to its first 742 tokens. Math.Max keeps a budget of at least 1 when the
            // model budget is 258 or less.
            var tokenIds = _tokenEncoding.Encode(bestText);
            var tokenCount = tokenIds.Count;
            if (tokenCount > maxTokens)
            {
                // The cut falls on a token boundary. The hash below uses the cut text, so edits
                // past the cut do not change it.
                bestText = _tokenEncoding.Decode(tokenIds.Take(maxTokens).ToList());
                EmbeddingIndexBuilder.AddEmbeddingWarning($"Truncated '{placeLog ?? itemId.ToString()}' from {tokenCount} to {maxTokens} tokens (max {maxTokens}).");
            }

            // The mode is part of the key: an image carries the image-specific hash, and an item whose rendering
            // slips into or out of image mode between runs must be re-embedded even at identical text.
            var newHash = hasMedia ? Ixrovik.Ai.EmbeddingContentHash.ForImage(bestText, imageMediaId) : Ixrovik.Ai.EmbeddingContentHash.ForText(bestText);
            // The snapshot travels with the item so the send uses the same generations the build
            // used.
            return new BuiltItem
            {
                Address = address,
                Snapshot = snapshot,
                Language = bestLanguage ?? string.Empty,
                Text = bestText,
                Hash = newHash,
                ImageDataUrl = imageDataUrl,
                ImagesToDescribe = referencedMedia,
            };
        }

        /// <summary>
        /// The concurrent half: asks every usable generation once for the already built content, stores each answer
        /// under its own generation, and reconciles the image descriptions - once per item, not once per generation.
        /// </summary>
        private async Task<IndexOutcome> SendBuiltAsync(BuiltItem built)
        {
            // GroupedEmbeddingSender receives the snapshot's request groups and three per-config
            // callbacks: the unchanged check, the provider call and the store.
            var send = await GroupedEmbeddingSender.SendAsync(
                built.Snapshot.RequestGroups,
                config => IsUnchangedAsync(built.Address, built.Hash, config),
                config => EmbedAsync(built.Text, built.ImageDataUrl, config),
                (config, vector) => StoreAsync(built.Address, built.Language, vector, built.Hash, built.ImageDataUrl != null, config));
            // Added with Interlocked because sends of different items run concurrently in the
            // pipeline.
            Interlocked.Add(ref _batchEmbeddingCalls, send.EmbeddingCalls);

            var storedSomething = send.StoredGenerations > 0;
            // Backoff is cleared only when at least one generation stored a vector. An
            // all-unchanged send leaves any retry state in place.
            if (storedSomething)
            {
                _retryStates.TryRemove(built.Address, out _);
            }

            // Describe the item's media items whether or not an embedding was stored: a retried batch must still
            // fill a description an earlier attempt left missing. Only a missing description is generated.
            foreach (var mediaRef in built.ImagesToDescribe)
            {
                QueueImageDescription(mediaRef);
            }
            // Stored if any generation stored, otherwise Unchanged.
            return storedSomething ? IndexOutcome.Stored : IndexOutcome.Unchanged;
        }

        /// <summary>
        /// The generation's current hash matches the item's content: the provider has nothing to do.
        /// </summary>
        private async Task<bool> IsUnchangedAsync(ContentItemAddress address, byte[] newHash, EmbeddingGenerationConfig config)
        {
            // The hash is looked up for this generation only, so one generation can be unchanged
            // while another still needs a send.
            var existingHash = await _embeddingRepository.GetLatestContentHashAsync(address.StoreId, address.ItemId, config.GenerationId);
            var unchanged = Ixrovik.Ai.EmbeddingContentHash.IsUnchanged(existingHash, newHash, null);
            if (unchanged)
            {
                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug($"Skipping item {address.ItemId} in generation {config.GenerationId}: searchable content hash is unchanged."));
            }
            return unchanged;
        }

        /// <summary>
        /// The generation's provider receives the shared content: a text with the document prefix, a bound image
        /// only through a capable multimodal client.
        /// </summary>
        private async Task<float[]?> EmbedAsync(string bestText, string? imageDataUrl, EmbeddingGenerationConfig config)
        {
            // A new client is created per call and disposed when the method returns.
            var providerItem = config.ProviderItem;
            var provider = _providerFactory.GetProvider(providerItem);
            using var client = provider.CreateClient(providerItem);
            // The image goes only through a multimodal client for a config that supports images,
            // and the prefix is passed separately there. Otherwise only the prefixed text is sent,
            // and any image is ignored.
            if (imageDataUrl != null && config.SupportsImages && client is IMultimodalEmbeddingClient multimodal)
            {
                var results = await multimodal.CreateEmbeddingsBatchAsync(
                    new[] { new EmbeddingInput { Text = bestText, ImageDataUrl = imageDataUrl } },
                    config.ModelName, config.Dimensions, config.DocumentPrefix);
                // A null or empty result array yields a null vector.
                return results != null && results.Length > 0 ? results[0] : null;
            }
            return await client.CreateEmbeddingAsync((config.DocumentPrefix ?? string.Empty) + bestText, config.ModelName, config.Dimensions);
        }

        /// <summary>
        /// The row sets of the generations are disjoint, so the store needs no coordination across them.
        /// </summary>
        private async Task StoreAsync(
            ContentItemAddress address, string language, float[] vector, byte[] contentHash, bool withImage, EmbeddingGenerationConfig config)
        {
            // Removing before storing makes the new vector replace the item's earlier rows in this
            // generation instead of adding to them.
            await _embeddingRepository.RemoveEmbeddingsAsync(address.StoreId, address.ItemId, config.GenerationId);
            await _embeddingRepository.StoreEmbeddingAsync(
                address.StoreId,
                address.ItemId,
                language,
                vector,
                null,
                contentHash,
                generationId: config.GenerationId);
            _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug($"Stored real-time embedding for item {address.ItemId} in generation {config.GenerationId} "
                + $"(language={language}, dimensions={vector.Length}, image={withImage})."));
        }

        private void QueueImageDescription(ContentRef imageItem)
        {
            // Runs in the background under the shared semaphore. WaitAsync sits outside the try,
            // so Release only follows a successful acquire. A failure is only a warning, and a
            // later send of the item queues the description again.
            _ = Task.Run(async () =>
            {
                await _descriptionSemaphore.WaitAsync();
                try
                {
                    await _imageDescriptionService.GenerateAndPersistIfMissingAsync(imageItem);
                }
                catch (Exception ex)
                {
                    _traceLog.Warn<RealTimeEmbeddingIndexer>("Image description generation failed for " + (imageItem == null ? null : ContentIdFormat.Braced(imageItem.ItemId)) + ": " + ex.Message);
                }
                finally
                {
                    _descriptionSemaphore.Release();
                }
            });
        }

        private void EnqueueItemForIndexing(ContentItemAddress itemId)
        {
            // Both the add and the update stamp now, so every event restarts the quiet period.
            // With a 5 s quiet period, events at 0 s and 4 s make the item due at 9 s.
            _pendingItems.AddOrUpdate(itemId, _ => DateTime.UtcNow, (_, __) => DateTime.UtcNow);
            // Clearing backoff gives a changed item a fresh set of attempts, even after it reached
            // the retry limit.
            _retryStates.TryRemove(itemId, out _);
        }

        private bool IsDueForProcessing(ContentItemAddress itemId, DateTime queuedAtUtc, DateTime nowUtc)
        {
            // An item must be both past its quiet period and past any retry time to be due.
            if (nowUtc - queuedAtUtc < _options.QuietPeriod)
            {
                return false;
            }

            if (_retryStates.TryGetValue(itemId, out var retryState) && nowUtc < retryState.NextAttemptAtUtc)
            {
                return false;
            }

            return true;
        }

        private void HandleIndexFailure(ContentItemAddress itemId, Exception ex)
        {
            var nowUtc = DateTime.UtcNow;
            // AddOrUpdate swaps in a new RetryState that counts the failure and sets the next
            // attempt from CalculateRetryBackoff.
            var state = _retryStates.AddOrUpdate(
                itemId,
                _ => new RetryState
                {
                    ConsecutiveFailures = 1,
                    NextAttemptAtUtc = nowUtc + CalculateRetryBackoff(1),
                },
                (_, existing) =>
                {
                    var failures = existing.ConsecutiveFailures + 1;
                    return new RetryState
                    {
                        ConsecutiveFailures = failures,
                        NextAttemptAtUtc = nowUtc + CalculateRetryBackoff(failures),
                    };
                });

            // A gate-recognised setup exception re-queues the item whatever its count. The count
            // has already risen, so the backoff still delays the next attempt.
            if (_backgroundWorkGate != null && _backgroundWorkGate.TryHandleSetupException(WorkerName, ex, EmbeddingTables))
            {
                _pendingItems[itemId] = nowUtc;
                return;
            }

            // The item was removed from the queue when its batch started, so not re-queuing it
            // here keeps it out until a new enqueue. The retry state is kept.
            if (state.ConsecutiveFailures >= MaxRetryAttempts)
            {
                if (_backgroundWorkGate != null)
                {
                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return;
                }

                _traceLog.Error<RealTimeEmbeddingIndexer>($"Failed to index item {itemId}; reached retry limit ({MaxRetryAttempts}). Further retries are suppressed until the item changes.", ex);
                return;
            }

            // The item is re-stamped with now. Its next attempt waits at least one minute because
            // of the backoff checked in IsDueForProcessing.
            _pendingItems[itemId] = nowUtc;
            var delay = state.NextAttemptAtUtc - nowUtc;
            // The first failure is logged as an error and later ones as warnings, unless a gate is
            // present, which logs every one.
            if (state.ConsecutiveFailures == 1)
            {
                if (_backgroundWorkGate != null)
                {
                    _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                    return;
                }

                _traceLog.Error<RealTimeEmbeddingIndexer>($"Failed to index item {itemId}; retrying in {Math.Round(delay.TotalSeconds)}s (attempt 1/{MaxRetryAttempts}).", ex);
                return;
            }

            if (_backgroundWorkGate != null)
            {
                _backgroundWorkGate.LogUnexpectedException(WorkerName, ex);
                return;
            }

            _traceLog.Warn<RealTimeEmbeddingIndexer>($"Failed to index item {itemId}; retry {state.ConsecutiveFailures}/{MaxRetryAttempts} scheduled in {Math.Round(delay.TotalSeconds)}s. Error: {ex.Message}");
        }

        /// <summary>
        /// Worked values: 1 failure gives 60 s, 2 give 120 s, 3 give 240 s, 4 give 480 s, and 5
        /// give 960 s cut to 900 s. Zero or negative counts also give 60 s.
        /// </summary>
        private static TimeSpan CalculateRetryBackoff(int consecutiveFailures)
        {
            if (consecutiveFailures <= 1)
            {
                return TimeSpan.FromMinutes(1);
            }

            var exponent = Math.Pow(2, consecutiveFailures - 1);
            var seconds = Math.Min(MaxRetryBackoff.TotalSeconds, 60 * exponent);
            return TimeSpan.FromSeconds(seconds);
        }

        private static float CosineSimilarity(float[]? a, float[]? b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            {
                return -1.0f;
            }

            double dot = 0, magA = 0, magB = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                magA += a[i] * a[i];
                magB += b[i] * b[i];
            }

            var denom = Math.Sqrt(magA) * Math.Sqrt(magB);
            if (denom == 0)
            {
                return -1.0f;
            }
            return (float)(dot / denom);
        }

        /// <summary>
        /// Fixed for one batch or one flush: built once from the resolved configs and never changed
        /// afterwards.
        /// </summary>
        private sealed class GenerationSnapshot
        {
            public GenerationSnapshot(GenerationSelection selection, IReadOnlyList<EmbeddingGenerationConfig> configs, int maxInputTokens)
            {
                Selection = selection;
                Configs = configs;
                MaxInputTokens = maxInputTokens;
                NeedsImagePayload = configs.Any(c => c.SupportsImages);
                // Configs that match in provider id, model, dimensions, prefix and image support
                // fall into one group. A null provider item gives a null id in the key.
                RequestGroups = EmbeddingRequestKey.Group(configs, c => new EmbeddingRequestKey(
                    c.ProviderItem?.Id.Value, c.ModelName, c.Dimensions, c.DocumentPrefix, c.SupportsImages));
            }

            public GenerationSelection Selection { get; }

            public IReadOnlyList<EmbeddingGenerationConfig> Configs { get; }

            /// <summary>
            /// One group per distinct request: the generations that share one own no redundant send.
            /// </summary>
            public IReadOnlyList<EmbeddingRequestGroup<EmbeddingGenerationConfig>> RequestGroups { get; }

            public int MaxInputTokens { get; }

            public bool NeedsImagePayload { get; }

            /// <summary>
            /// False when no usable config was resolved.
            /// </summary>
            public bool IsConfigured => Configs.Count > 0;
        }

        /// <summary>
        /// Carries the result of the serial build to the concurrent send. BuildItemContent sets
        /// every field except ImageDataUrl, which stays null without an image payload.
        /// </summary>
        private sealed class BuiltItem
        {
            public ContentItemAddress Address = default!;
            public GenerationSnapshot Snapshot = default!;
            public string Language = default!;
            public string Text = default!;
            public byte[] Hash = default!;
            public string? ImageDataUrl;
            public List<ContentRef> ImagesToDescribe = default!;
        }

        /// <summary>
        /// Each value's number indexes the outcomes array, from Stored at 0 to NotConfigured at 4,
        /// with failures in slot 5. Because IndexOutcomeCount is computed, adding a value moves the
        /// failure slot with it.
        /// </summary>
        private enum IndexOutcome { Stored, Unchanged, NoText, Missing, NotConfigured }

        private sealed class LanguageCluster
        {
            public List<string> Languages { get; set; } = new();
            public float[]? RepresentativeEmbedding { get; set; }
        }

        /// <summary>
        /// Never modified after creation in this class: HandleIndexFailure swaps in a new instance
        /// on each failure.
        /// </summary>
        private sealed class RetryState
        {
            public int ConsecutiveFailures { get; set; }
            public DateTime NextAttemptAtUtc { get; set; }
        }
    }
}
