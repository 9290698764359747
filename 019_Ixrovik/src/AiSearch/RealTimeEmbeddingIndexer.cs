/*
 * Keeps stored embeddings in step with content edits. Start subscribes to item events, and
 * ItemEvent records the item and the pages the resolver links to it in _pendingItems, with the
 * time of the latest change. A timer runs ProcessPendingAsync every 15 seconds; items that have
 * been quiet for 60 seconds and are past any retry backoff leave the queue and are indexed four at
 * a time. IndexItemAsync reads master, picks the language with the longest text, truncates it to
 * the token limit, skips unchanged content by hash and replaces the stored embedding. Failures go
 * to HandleIndexFailure, which schedules growing retries in _retryStates up to an attempt limit.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Events;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Events;
using Sitecore.SecurityModel;
using Ixrovik.AiSearch.Providers;
using Ixrovik.ComponentProviders.SchemaProviders;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Event handlers and the timer callback touch the same queues from different threads, which is
    /// why both are concurrent dictionaries.
    /// </summary>
    public class RealTimeEmbeddingIndexer
    {
        /// <summary>
        /// Upper bound on a retry delay in CalculateRetryBackoff.
        /// </summary>
        private static readonly TimeSpan MaxRetryBackoff = TimeSpan.FromMinutes(15);
        private readonly IEmbeddingRepository _embeddingRepository;
        private readonly Ixrovik.Services.ImageDescriptionService _imageDescriptionService;
        private readonly IEmbeddingAffectedPagesResolver _affectedPagesResolver;
        private readonly Ixrovik.Services.IPageEmbeddingTextBuilder _pageEmbeddingTextBuilder;
        private readonly SchemaFactory _schemaFactory;
        private readonly IxrovikSettings _ixrovikSettings;
        private readonly IEmbeddingProviderFactory _providerFactory;
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Debounce window: an item is indexed only once 60 seconds have passed since its latest
        /// enqueue, so a burst of saves leads to one embedding call.
        /// </summary>
        private readonly TimeSpan _quietPeriod = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Due items are picked up only on a tick, so an item can wait up to 15 seconds beyond its
        /// quiet period or backoff.
        /// </summary>
        private readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Maps item ID to the UTC time of its most recent enqueue; each new event overwrites that
        /// time and pushes the quiet period back.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> _pendingItems = new ConcurrentDictionary<Guid, DateTime>();
        /// <summary>
        /// Backoff state for items whose last indexing threw. It is cleared on success, on delete
        /// and on any new enqueue of the item.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, RetryState> _retryStates = new ConcurrentDictionary<Guid, RetryState>();
        private Timer _pollTimer;
        private volatile bool _isRunning;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so only one processing pass runs even
        /// when a tick arrives during a slow pass.
        /// </summary>
        private int _isProcessing;
        private const int MaxParallelEmbeddings = 4;
        /// <summary>
        /// At this many consecutive failures the item is no longer rescheduled and waits for its
        /// next change event.
        /// </summary>
        private const int MaxRetryAttempts = 5;

        // BPE tokenizer for accurate token counting (cl100k_base = GPT-4 / text-embedding-3-*)
        private static readonly SharpToken.GptEncoding _tokenEncoding =
            SharpToken.GptEncoding.GetEncoding("cl100k_base");

        /// <summary>
        /// The affected-pages resolver and the schema factory may be null, because the places that
        /// use them check for it.
        /// </summary>
        public RealTimeEmbeddingIndexer(
            IEmbeddingRepository embeddingRepository,
            IxrovikSettings ixrovikSettings,
            Ixrovik.Services.ImageDescriptionService imageDescriptionService,
            IEmbeddingProviderFactory providerFactory,
            IEmbeddingAffectedPagesResolver affectedPagesResolver,
            Ixrovik.Services.IPageEmbeddingTextBuilder pageEmbeddingTextBuilder,
            SchemaFactory schemaFactory,
            ITraceLog traceLog)
        {
            _embeddingRepository = embeddingRepository;
            _ixrovikSettings = ixrovikSettings;
            _imageDescriptionService = imageDescriptionService;
            _providerFactory = providerFactory;
            _affectedPagesResolver = affectedPagesResolver;
            _pageEmbeddingTextBuilder = pageEmbeddingTextBuilder;
            _schemaFactory = schemaFactory;
            _traceLog = traceLog;
        }

        public void Start()
        {
            // A second call to Start returns here, so the handlers and the timer are registered
            // only once.
            if (_isRunning)
            {
                return;
            }

            _isRunning = true;
            // Each of these events is routed to ItemEvent, which either removes the item's
            // embeddings or queues the item.
            Event.Subscribe("item:saved", ItemEvent);
            Event.Subscribe("item:deleted", ItemEvent);
            Event.Subscribe("item:versionRemoved", ItemEvent);
            Event.Subscribe("item:created", ItemCreated);
            Event.Subscribe("item:added", ItemEvent);
            Event.Subscribe("item:copied", ItemEvent);
            Event.Subscribe("item:moved", ItemEvent);
            Event.Subscribe("item:renamed", ItemEvent);

            // The first tick fires one poll interval after Start, then once every interval.
            _pollTimer = new Timer(PollPendingItems, null, _pollInterval, _pollInterval);

            _traceLog.Info<RealTimeEmbeddingIndexer>(
                $"Started real-time embedding indexer (quietPeriod={_quietPeriod.TotalSeconds}s, pollInterval={_pollInterval.TotalSeconds}s).");
        }

        private void ItemEvent(object sender, EventArgs e)
        {
            // Exceptions are logged and swallowed, so a failure here never propagates into the
            // event pipeline that raised the event.
            try
            {
                var item = ExtractItem(e);
                // Events whose arguments carry no Item are ignored.
                if (item == null)
                {
                    return;
                }

                // Only a SitecoreEventArgs named item:deleted takes this path; it drops embeddings
                // immediately instead of waiting for the quiet period.
                if (e is SitecoreEventArgs sitecoreEventArgs && sitecoreEventArgs.EventName == "item:deleted")
                {
                    // The removal is started without being awaited, so the handler returns at
                    // once; errors from it are only logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _embeddingRepository.RemoveEmbeddingsAsync(item.ID.Guid);
                        }
                        catch (Exception ex)
                        {
                            _traceLog.Error<RealTimeEmbeddingIndexer>($"Failed to remove embeddings for deleted item {item.ID.Guid}.", ex);
                        }
                    });

                    // Dropping the pending and retry entries stops a later poll from handling the
                    // deleted item.
                    _pendingItems.TryRemove(item.ID.Guid, out _);
                    _retryStates.TryRemove(item.ID.Guid, out _);
                    // Pages the resolver links to the deleted item are still queued so their
                    // embeddings are rebuilt.
                    EnqueueAffectedPages(item);

                    return;
                }

                EnqueueItemForIndexing(item.ID.Guid);
                EnqueueAffectedPages(item);
                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug($"Queued item {item.ID.Guid} for real-time embedding indexing."));
            }
            catch (Exception ex)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>("Failed to enqueue item for real-time embedding indexing.", ex);
            }
        }

        private static Item ExtractItem(EventArgs args)
        {
            // Remote event arguments expose the item directly. Local SitecoreEventArgs carry it as
            // the first parameter. Anything else yields null.
            switch (args)
            {
                case ItemSavedRemoteEventArgs savedEventArgs:
                    return savedEventArgs.Item;
                case ItemDeletedRemoteEventArgs deletedEventArgs:
                    return deletedEventArgs.Item;
                case VersionRemovedRemoteEventArgs versionRemovedEventArgs:
                    return versionRemovedEventArgs.Item;
                case ItemMovedRemoteEventArgs movedEventArgs:
                    return movedEventArgs.Item;
                case CopiedItemRemoteEventArgs copiedEventArgs:
                    return copiedEventArgs.Item;
                case ItemCreatedRemoteEventArgs createdEventArgs:
                    return createdEventArgs.Item;
                case SitecoreEventArgs sitecoreEventArgs:
                    return Event.ExtractParameter(sitecoreEventArgs, 0) as Item;
                default:
                    return null;
            }
        }

        private void EnqueueAffectedPages(Item item)
        {
            // With no resolver configured, only the item itself is queued.
            if (_affectedPagesResolver == null || item == null)
            {
                return;
            }

            var affectedPageIds = _affectedPagesResolver.ResolveAffectedPageIds(item);
            foreach (var pageId in affectedPageIds)
            {
                EnqueueItemForIndexing(pageId);
            }
        }

        /// <summary>
        /// item:created has its own subscription but is handled exactly like the other events.
        /// </summary>
        private void ItemCreated(object sender, EventArgs e)
        {
            ItemEvent(sender, e);
        }

        private void PollPendingItems(object state)
        {
            // The timer callback is synchronous, so the async pass is started and its task
            // discarded. ProcessPendingAsync catches its own errors.
            _ = ProcessPendingAsync();
        }

        private async Task ProcessPendingAsync()
        {
            // If a pass is already running, this tick does nothing; the items stay queued for a
            // later tick.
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

                var now = DateTime.UtcNow;
                // A snapshot of due IDs is taken first. Items enqueued after this point wait for a
                // later tick.
                var due = _pendingItems
                    .Where(kvp => IsDueForProcessing(kvp.Key, kvp.Value, now))
                    .Select(kvp => kvp.Key)
                    .ToList();

                if (due.Count == 0)
                {
                    return;
                }

                // Items are removed before indexing, so a save that arrives during indexing
                // re-adds the item with a fresh time, and it is indexed again after another quiet
                // period.
                foreach (var itemId in due)
                {
                    _pendingItems.TryRemove(itemId, out _);
                }

                // With 10 due items, at most 4 IndexItemAsync calls run at once and the rest wait
                // on the semaphore.
                using (var semaphore = new SemaphoreSlim(MaxParallelEmbeddings))
                {
                    var tasks = due.Select(async itemId =>
                    {
                        await semaphore.WaitAsync();
                        try
                        {
                            await IndexItemAsync(itemId);
                        }
                        catch (Exception ex)
                        {
                            // Only exceptions count as failures. An early return from
                            // IndexItemAsync, such as a missing item, provider or model, or empty
                            // text, is never retried.
                            HandleIndexFailure(itemId, ex);
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    });

                    // Every task is awaited here, so the semaphore is disposed only after all of
                    // them have released it.
                    await Task.WhenAll(tasks);
                }
            }
            catch (Exception ex)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>("Unhandled error while processing pending real-time embedding items.", ex);
            }
            finally
            {
                // Reset even after an error, so the next tick can run a pass.
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        }

        /// <summary>
        /// Deterministically compute a SHA‑256 hash of the text. Used to skip embedding calls
        /// when the canonical searchable content has not changed since the last indexing.
        /// </summary>
        internal static byte[] ComputeContentHash(string text)
        {
            // Null or empty text gives a null hash, which the comparison in IndexItemAsync never
            // treats as a match.
            if (string.IsNullOrEmpty(text))
                return null;

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                // Hashing the UTF-8 bytes means identical text always yields the same 32-byte
                // digest.
                return sha.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// Works in phases: read settings and choose the text under SecurityDisabler, generate
        /// missing image descriptions outside it, re-read if images were found, then truncate,
        /// compare hashes and embed. Exceptions are left to ProcessPendingAsync, which schedules a
        /// retry.
        /// </summary>
        private async Task IndexItemAsync(Guid itemId)
        {
            string bestLanguage = null;
            string bestText = null;
            var imagesToProcess = new List<Item>();

            // Page schema for the item, resolved from master when the item has a presentation layout.
            PageSchema pageSchema = null;

            // These values are captured inside the security-disabled block and used after it ends.
            Item providerItem;
            string modelName;
            int targetDimensions;
            int maxInputTokens;
            string itemPath;

            // Compute searchable text from master with security disabled.
            using (new SecurityDisabler())
            {
                var masterDatabase = Sitecore.Data.Database.GetDatabase("master");
                var item = masterDatabase.GetItem(new ID(itemId));
                // A queued item may have been deleted since; it is skipped here and not retried.
                if (item == null)
                {
                    _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug(
                        $"Skipping item {itemId}: item no longer exists in master."));
                    return;
                }

                var masterRoot = masterDatabase.GetRootItem();
                // The provider, model, dimensions and token limit are all read from settings under
                // the master root.
                providerItem = _ixrovikSettings.GetEmbeddingsProviderItem(masterRoot);
                if (providerItem == null)
                {
                    _traceLog.Warn<RealTimeEmbeddingIndexer>($"Skipping item {itemId}: embeddings provider is not configured.");
                    return;
                }

                var embeddingsModel = _ixrovikSettings.GetEmbeddingsModelItem(masterRoot);
                modelName = embeddingsModel?["Model Name"];

                targetDimensions = _ixrovikSettings.GetEmbeddingsDimensions(masterRoot);
                maxInputTokens = _ixrovikSettings.GetEmbeddingsMaxInputTokens(masterRoot);
                itemPath = item.Paths?.Path;

                // Only items with a presentation layout get a page schema; for any other item the
                // text resolver receives null.
                if (Ixrovik.Services.EmbeddingPageItemHelper.HasPresentationLayout(item))
                {
                    // The schema is found from the item's parent and template ID, and it is reused
                    // in the second pass below.
                    pageSchema = _schemaFactory?.GetPageSchema(item.Parent, item.TemplateID);
                }

                if (string.IsNullOrWhiteSpace(modelName))
                {
                    _traceLog.Warn<RealTimeEmbeddingIndexer>($"Skipping item {itemId}: embeddings model is not configured.");
                    return;
                }

                // Choose best language (longest text) using available languages on master
                int? bestLength = -1;
                // Grouping by name reads each language once. Starting at -1 lets any non-blank
                // text win, and the strict greater-than keeps the first language on ties. For
                // example, en 1200, de 1500 and fr 1500 characters choose de.
                foreach (var lang in item.Languages.GroupBy(x => x.Name).Select(x => x.First()))
                {
                    var itemInLanguage = masterDatabase.GetItem(item.ID, lang);
                    if (itemInLanguage == null)
                    {
                        continue;
                    }

                    // If this is an image item, defer description generation until after this
                    // security-disabled block.
                    if (itemInLanguage.TemplateID == TemplateIDs.UnversionedImage ||
                        itemInLanguage.TemplateID == TemplateIDs.VersionedImage)
                    {
                        // Each language version of an image item is collected, so a description
                        // can be generated for each version.
                        imagesToProcess.Add(itemInLanguage);
                    }

                    var text = Ixrovik.Services.EmbeddingTextContentResolver.GetTextForEmbeddingItem(itemInLanguage, _pageEmbeddingTextBuilder, pageSchema);
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    var length = text.Length;
                    if (length > bestLength)
                    {
                        bestLength = length;
                        bestLanguage = lang.Name;
                        bestText = text;
                    }
                }
            }

            // Generate any missing image descriptions now, outside the SecurityDisabler block.
            foreach (var imageItem in imagesToProcess)
            {
                // A failed description for one image is swallowed, so the other images and the
                // indexing itself still go ahead.
                try
                {
                    await _imageDescriptionService.GenerateAndPersistIfMissingAsync(imageItem);
                }
                catch (Exception)
                {
                    // Best-effort only.
                }
            }

            // If we generated any descriptions above, the items may have changed. Re-read the
            // item and its language variants so the embedding text reflects the final values.
            if (imagesToProcess.Count > 0)
            {
                // The item is re-read only when images were found, so descriptions written above
                // become part of the chosen text. This pass repeats the language choice but
                // collects no images.
                using (new SecurityDisabler())
                {
                    var masterDatabase = Sitecore.Data.Database.GetDatabase("master");
                    var item = masterDatabase.GetItem(new ID(itemId));
                    if (item == null)
                    {
                        _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug(
                            $"Skipping item {itemId}: item disappeared after image description generation."));
                        // Returning here schedules no retry.
                        return;
                    }

                    // Reset so that a choice from the first pass cannot survive if every language
                    // now yields blank text.
                    bestLanguage = null;
                    bestText = null;

                    int? bestLength = -1;
                    foreach (var lang in item.Languages.GroupBy(x => x.Name).Select(x => x.First()))
                    {
                        var itemInLanguage = masterDatabase.GetItem(item.ID, lang);
                        if (itemInLanguage == null)
                        {
                            continue;
                        }

                        var text = Ixrovik.Services.EmbeddingTextContentResolver.GetTextForEmbeddingItem(itemInLanguage, _pageEmbeddingTextBuilder, pageSchema);
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }

                        var length = text.Length;
                        if (length > bestLength)
                        {
                            bestLength = length;
                            bestLanguage = lang.Name;
                            bestText = text;
                        }
                    }
                }
            }

            // With no text to embed, any stored embeddings for the item are left unchanged.
            if (string.IsNullOrWhiteSpace(bestText))
            {
                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug(
                    $"Skipping item {itemId}: no searchable text content was produced."));
                return;
            }

            // Counting uses the cl100k_base tokenizer. With a limit of 8000 and 9500 tokens, only
            // the first 8000 tokens are decoded back to text, and a warning records both counts.
            var tokens = _tokenEncoding.Encode(bestText);
            int totalTokens = tokens.Count;
            if (totalTokens > maxInputTokens)
            {
                bestText = _tokenEncoding.Decode(tokens.Take(maxInputTokens).ToList());
                EmbeddingIndexBuilder.AddEmbeddingWarning(
                    $"Truncated '{itemPath ?? itemId.ToString()}' from {totalTokens} to {maxInputTokens} tokens (max {maxInputTokens}).");
            }

            // The factory chooses the provider from the provider item. The client is disposed when
            // this block ends, including on the early returns inside it.
            var embeddingProvider = _providerFactory.GetProvider(providerItem);
            using (var client = embeddingProvider.CreateClient(providerItem))
            {
                // If the current searchable text hashes to the same value stored previously
                // for this item ID, skip the API call so unchanged content is not re-embedded.
                var newHash = ComputeContentHash(bestText);
                // The hash is taken over the text after truncation, so it matches what the model
                // receives. Any error while reading the stored hash is ignored and the item is
                // embedded anyway.
                try
                {
                    var latest = await _embeddingRepository.GetLatestContentHashAsync(itemId);
                    // newHash is never null at this point, because bestText is non-blank.
                    if (latest != null && newHash != null && latest.SequenceEqual(newHash))
                    {
                        _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug(
                            $"Skipping item {itemId}: searchable content hash is unchanged."));
                        return;
                    }
                }
                catch
                {
                    // Ignore hash‑comparison failures and fall back to normal indexing.
                }

                var embedding = await client.CreateEmbeddingAsync(bestText, modelName, targetDimensions);
                // An empty result leaves the old embeddings in place. It throws nothing, so no
                // retry is scheduled.
                if (embedding == null || embedding.Length == 0)
                {
                    return;
                }

                // Existing embeddings for the item are removed before the new one is stored with
                // its language and content hash.
                await _embeddingRepository.RemoveEmbeddingsAsync(itemId);
                await _embeddingRepository.StoreEmbeddingAsync(itemId, bestLanguage ?? string.Empty, embedding, null, newHash);
                // Success clears any backoff, so a later failure starts again at one minute.
                _retryStates.TryRemove(itemId, out _);

                _traceLog.IfTracing<RealTimeEmbeddingIndexer>(log => log.Debug(
                    $"Stored real-time embedding for item {itemId} (language={(bestLanguage ?? string.Empty)}, dimensions={embedding.Length})."));
            }
        }

        private void EnqueueItemForIndexing(Guid itemId)
        {
            // Both the add and the update stamp the current time, so repeated events keep pushing
            // the quiet period forward.
            _pendingItems.AddOrUpdate(itemId, _ => DateTime.UtcNow, (_, __) => DateTime.UtcNow);
            // Clearing the retry state lets an item that changed be indexed again, even after it
            // hit the retry limit.
            _retryStates.TryRemove(itemId, out _);
        }

        private sealed class LanguageCluster
        {
            public float[] RepresentativeEmbedding { get; set; }
            public List<string> Languages { get; set; } = new List<string>();
        }

        private bool IsDueForProcessing(Guid itemId, DateTime queuedAtUtc, DateTime nowUtc)
        {
            // For example, after a failure at t=0 with a two-minute backoff, the quiet period has
            // passed at t=60s, but the item becomes due only from t=120s.
            if (nowUtc - queuedAtUtc < _quietPeriod)
            {
                return false;
            }

            if (_retryStates.TryGetValue(itemId, out var retryState) && nowUtc < retryState.NextAttemptAtUtc)
            {
                return false;
            }

            return true;
        }

        private void HandleIndexFailure(Guid itemId, Exception ex)
        {
            var nowUtc = DateTime.UtcNow;
            // The update returns a fresh RetryState instead of changing the stored one, and the
            // count grows by one for each consecutive failure.
            var retryState = _retryStates.AddOrUpdate(
                itemId,
                _ => new RetryState
                {
                    ConsecutiveFailures = 1,
                    NextAttemptAtUtc = nowUtc.Add(CalculateRetryBackoff(1))
                },
                (_, existing) =>
                {
                    var newFailures = existing.ConsecutiveFailures + 1;
                    return new RetryState
                    {
                        ConsecutiveFailures = newFailures,
                        NextAttemptAtUtc = nowUtc.Add(CalculateRetryBackoff(newFailures))
                    };
                });

            // At the limit the item is not queued again. Only a new event for it, through
            // EnqueueItemForIndexing, clears this state and queues it.
            if (retryState.ConsecutiveFailures >= MaxRetryAttempts)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>(
                    $"Failed to index item {itemId}; reached retry limit ({MaxRetryAttempts}). Further retries are suppressed until the item changes.",
                    ex);
                return;
            }

            // Written directly instead of through EnqueueItemForIndexing, which would wipe the
            // retry state just built. The quiet period therefore also restarts from now.
            _pendingItems[itemId] = nowUtc;
            var delay = retryState.NextAttemptAtUtc - nowUtc;
            // The first failure is logged as an error with the exception; later ones are logged as
            // warnings with only the message.
            if (retryState.ConsecutiveFailures == 1)
            {
                _traceLog.Error<RealTimeEmbeddingIndexer>(
                    $"Failed to index item {itemId}; retrying in {Math.Round(delay.TotalSeconds)}s (attempt 1/{MaxRetryAttempts}).",
                    ex);
            }
            else
            {
                _traceLog.Warn<RealTimeEmbeddingIndexer>(
                    $"Failed to index item {itemId}; retry {retryState.ConsecutiveFailures}/{MaxRetryAttempts} scheduled in {Math.Round(delay.TotalSeconds)}s. Error: {ex.Message}");
            }
        }

        private static TimeSpan CalculateRetryBackoff(int consecutiveFailures)
        {
            // Zero or negative counts also get one minute.
            if (consecutiveFailures <= 1)
            {
                return TimeSpan.FromMinutes(1);
            }

            // 1m, 2m, 4m, 8m, capped at MaxRetryBackoff.
            var multiplier = Math.Pow(2, consecutiveFailures - 1);
            // The fifth failure would compute 960 seconds, which the cap reduces to 900;
            // HandleIndexFailure stops rescheduling at that count.
            var seconds = Math.Min(MaxRetryBackoff.TotalSeconds, 60d * multiplier);
            return TimeSpan.FromSeconds(seconds);
        }

        private static float CosineSimilarity(float[] a, float[] b)
        {
            if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
            {
                return -1f;
            }

            double dot = 0;
            double normA = 0;
            double normB = 0;

            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                normA += a[i] * a[i];
                normB += b[i] * b[i];
            }

            var denominator = Math.Sqrt(normA) * Math.Sqrt(normB);
            if (denominator == 0)
            {
                return -1f;
            }

            return (float)(dot / denominator);
        }

        /// <summary>
        /// Replaced whole on each failure. IsDueForProcessing compares NextAttemptAtUtc with the
        /// poll time.
        /// </summary>
        private sealed class RetryState
        {
            public int ConsecutiveFailures { get; set; }
            public DateTime NextAttemptAtUtc { get; set; }
        }

    }
}
