/*
 * Runs a rebuild of the semantic search embedding index in phases. CollectAndStageAsync walks
 * every content item, keeps one language version per item, trims its text to the token limit and
 * stages a request under a fresh rebuild id and a new generation. GenerateEmbeddingsAsync starts
 * the queue processor and a background poller that activates the finished generation once the
 * queue drains. ProcessCompletedBatchesAsync imports completed provider batch outputs, grouping an
 * item's per-language embeddings by cosine similarity before storing them. ActivateGenerationAsync
 * repopulates centroids, switches the active generation and deletes the ones it replaces. Progress
 * for each phase lives in static fields behind separate locks, so all instances share it, and it
 * is broadcast to administrators over websockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Ai;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Hosting;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Search;
using Ixrovik.Security;
using Ixrovik.Services;
using Ixrovik.Settings;

namespace Ixrovik.AiSearch
{
	/// <summary>
	/// Builds and maintains the AI embedding index for semantic search.
	/// </summary>
	public class EmbeddingIndexBuilder
	{
        /// <summary>
        /// Field listing used to read the <c>Blob</c> field of a media row:
        /// directly stored fields only, in schema order, system fields included.
        /// </summary>
        private static readonly ContentFieldListing BlobListing = new ContentFieldListing(
            inheritance: ContentFieldInheritance.OwnValuesOnly,
            order: ContentFieldOrder.AsStoreEnumerates,
            includeNativeValues: true);

        /// <remarks>
        /// Returns the raw stored value of the row's <c>Blob</c> field, which
        /// <see cref="EmbeddingContentHash"/> covers for image rows. <c>null</c>
        /// when the row or the field is missing.
        /// </remarks>
        private static string BlobIdentityOf(ContentStub row)
        {
            // A null row returns null, and the image hash calls in CollectAndStageAsync then
            // receive null as the blob identity.
            if (row == null) return null;
            // Reads only the row's own stored fields through BlobListing, system fields included,
            // so the Blob value is taken as stored rather than inherited.
            IReadOnlyList<FieldValue> fields = ContractStructureReads.FieldsOf(row.Reference, BlobListing);
            if (fields == null) return null;
            // The first field whose name is exactly "Blob" (ordinal, case-sensitive) wins. Its
            // native value is preferred, and the canonical value is used only when the native one
            // is null.
            foreach (FieldValue field in fields)
            {
                if (field != null
                    && string.Equals(field.Name, "Blob", StringComparison.Ordinal))
                    return field.NativeValue ?? field.CanonicalValue;
            }
            // Also reached when the listing has no field named "Blob".
            return null;
        }

	    /// <summary>
	    /// Always created here and not injectable; it supplies the batches that
	    /// CollectAndStageAsync walks.
	    /// </summary>
	    private readonly ItemCollectionService _itemCollectionService;
	    private readonly IEmbeddingRepository _embeddingRepository;
	    private readonly IxrovikSettings _ixrovikSettings;
	    private readonly IEmbeddingProviderFactory _providerFactory;
	    private readonly ITraceLog _traceLog;
	    private readonly EmbeddingQueueProcessor _queueProcessor;
	    /// <summary>
	    /// Passed to ItemExportTraversal.ShouldSkipRow, so rows that export would skip are not
	    /// embedded either.
	    /// </summary>
	    private readonly IEnumerable<Ixrovik.Export.IItemExportFilter> _exportFilters;
	    private readonly IEmbeddingGenerationResolver _generationResolver;
	    /// <summary>
	    /// Store exclusions applied in ImportedEmbeddings, so excluded stores never reach
	    /// StoreEmbeddingAsync during a batch import.
	    /// </summary>
	    private readonly IReadOnlyList<IEmbeddingStoreExclusion> _storeExclusions;
	    /// <summary>
	    /// Unlike the status fields this is per instance. Each collection cancels the previous
	    /// source on this instance and replaces it, and CancelCollectionAsync cancels the current
	    /// one.
	    /// </summary>
	    private CancellationTokenSource _indexingCancellationTokenSource;

        // Staging state for the latest CollectAndStageAsync call. Held in
        // process statics so GenerateEmbeddingsAsync can pick up the
        // rebuild_id without re-detecting it from cloud file names.
        private static readonly object _stagingLock = new object();
        /// <summary>
        /// Set at the start of each collection, or filled in by GetOrDetectCurrentRebuildId from
        /// uploaded file names when empty. GenerateEmbeddingsAsync and the batch import read it
        /// under _stagingLock.
        /// </summary>
        private static string _currentRebuildId;

        /// <summary>The embedding generation the current rebuild is collecting into.</summary>
        private static int? _currentGenerationId;

		/// <summary>
		/// Guards _isImporting and the import counters. Both GenerateEmbeddingsAsync and
		/// ProcessCompletedBatchesAsync claim _isImporting, so a generation run and a batch import
		/// exclude each other.
		/// </summary>
		private static readonly object _importLock = new object();
		/// <summary>
		/// Also read by the generation poller, which stops looping as soon as this turns false.
		/// </summary>
		private static bool _isImporting = false;
		/// <summary>
		/// Statuses starting with "Import completed" or "Import failed" stay visible for two
		/// minutes; other final statuses return to "Ready" when ExecuteImportAsync ends.
		/// </summary>
		private static string _importStatus = "Ready";
		private static DateTime? _importStartedAt;
		private static int _importSuccessCount;
		private static int _importErrorCount;
		private static List<string> _recentImportErrors = new List<string>();

        // Periodic snapshot poller. It runs only while a generation is being
        // written and polls the queue processor and the staging counts, so the
        // status reflects progress without any per-request hooks.
        private static readonly object _generationMonitorLock = new object();
        /// <summary>
        /// Null when no poller runs. It is replaced or cleared only under _generationMonitorLock.
        /// </summary>
        private static CancellationTokenSource _generationMonitorCts;
        /// <summary>
        /// Each poller pass is followed by a 5 second wait.
        /// </summary>
        private static readonly TimeSpan GenerationMonitorInterval = TimeSpan.FromSeconds(5);

		// Centroids population state
		private static readonly object _centroidsLock = new object();
		/// <summary>
		/// The guard PopulateCentroidsAsync checks. The population run during activation does not
		/// go through that method.
		/// </summary>
		private static bool _isPopulatingCentroids = false;
		private static string _centroidsStatus = "Ready";
		private static DateTime? _centroidsStartedAt;
        // Centroid count used when a generation is activated; the centroids
        // are recomputed for every generation against its own data.
        private const int DefaultCentroidCount = 1024;

		// Collection state tracking
		private static readonly object _collectionLock = new object();
		/// <summary>
		/// Besides the status display, DeleteGenerationAsync reads this to refuse deleting the
		/// generation of a running rebuild.
		/// </summary>
		private static bool _isCollecting = false;
		private static string _collectionStatus = "Ready";
		private static DateTime? _collectionStartedAt;
		/// <summary>
		/// Counts staged requests (items), not language versions; it mirrors stagedCount inside
		/// CollectAndStageAsync.
		/// </summary>
		private static int _collectionItemsProcessed = 0;
		/// <summary>
		/// Taken from CollectionProgress.TotalItemsProcessed, i.e. the count reported by the item
		/// collection service.
		/// </summary>
		private static int _collectionLanguageVersionsProcessed = 0;
		private static readonly object _embeddingWarningsLock = new object();
		/// <summary>
		/// Bounded FIFO of warnings such as truncations; AddEmbeddingWarning drops the oldest entry
		/// once MaxRecentEmbeddingWarnings is reached.
		/// </summary>
		private static readonly List<string> _recentEmbeddingWarnings = new List<string>();
		private const int MaxRecentEmbeddingWarnings = 20;

		/// <summary>
		/// Every dependency is optional. An argument wins, otherwise the service locator supplies
		/// it, and a few fall back to a default built here. Only ITraceLog is resolved with
		/// GetRequiredService, so construction throws when no trace log is registered.
		/// </summary>
		public EmbeddingIndexBuilder(IEmbeddingRepository embeddingRepository = null, IxrovikSettings ixrovikSettings = null, IEmbeddingProviderFactory providerFactory = null, EmbeddingQueueProcessor queueProcessor = null, IEnumerable<Ixrovik.Export.IItemExportFilter> exportFilters = null, IEmbeddingGenerationResolver generationResolver = null, IEnumerable<IEmbeddingStoreExclusion> storeExclusions = null)
		{
		    // The exclusions are copied into a list so they are enumerated once. A null argument
		    // falls through to EmbeddingIndexScope.Registered().
		    IReadOnlyList<IEmbeddingStoreExclusion> exclusionList = storeExclusions != null ? storeExclusions.ToList() : null;
		    _storeExclusions = exclusionList ?? EmbeddingIndexScope.Registered();
		    _itemCollectionService = new ItemCollectionService();
			// Resolved before the repository because the default EmbeddingRepository is built with
			// this trace log.
			_traceLog = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetRequiredService<ITraceLog>();
			_embeddingRepository = embeddingRepository ?? new EmbeddingRepository(_traceLog);
			_ixrovikSettings = ixrovikSettings ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IxrovikSettings>();
			_providerFactory = providerFactory ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IEmbeddingProviderFactory>();
			_queueProcessor = queueProcessor ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService<EmbeddingQueueProcessor>();
			// When no filters are passed, the registered filters are used, with an empty sequence
			// as a final fallback so ShouldSkipRow never gets null from here.
			_exportFilters = exportFilters ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetServices<Ixrovik.Export.IItemExportFilter>() ?? Enumerable.Empty<Ixrovik.Export.IItemExportFilter>();
			// Must stay last: the default resolver is built from the repository, settings and
			// trace log assigned above.
			_generationResolver = generationResolver ?? Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IEmbeddingGenerationResolver>() ?? new EmbeddingGenerationResolver(_embeddingRepository, _ixrovikSettings, _traceLog);
		}

		/// <summary>
		/// Phase 1: Collects items locally in small batches and stages them in the database.
		/// Does NO cloud processing - only local database and file work.
		/// Returns count and estimated tokens for UI to display.
		/// </summary>
		public async Task<CollectAndStageResult> CollectAndStageAsync(bool forceRegenerate = false)
		{
			// Declared outside the try so the cancellation branch can still report the rebuild id,
			// staged count and token total reached so far.
			string rebuildId = null;
			long totalEstimatedTokens = 0;
			int stagedCount = 0;

			// Set collecting state
			lock (_collectionLock)
			{
				// Resets the shared counters before anything runs, so a status poll during
				// start-up never shows the previous run's numbers.
				_isCollecting = true;
				_collectionStatus = "Starting local collection";
				_collectionStartedAt = DateTime.UtcNow;
				_collectionItemsProcessed = 0;
				_collectionLanguageVersionsProcessed = 0;
			}
			// Warnings are per run, so after this only the truncations of the current collection
			// are listed.
			ClearEmbeddingWarnings();

			// Broadcast collection start
			Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", IsActive = true, Status = "Starting local collection", ItemsProcessed = 0 });

			// Cancellation and other failures each have their own branch below. Both clear
			// _isCollecting; only the general failure rethrows.
			try
			{
                // Single rebuild session: new rebuild_id per run
                var rebuildStart = DateTime.UtcNow;
                // The rebuild id is the UTC start time in the format shown. It is stamped on every
                // staged request and handed to the generation snapshot.
                rebuildId = rebuildStart.ToString("yyyyMMdd_HHmmss");

                lock (_stagingLock)
                {
                    // Published under _stagingLock so GenerateEmbeddingsAsync can start from this
                    // run without detecting the id from uploaded file names.
                    _currentRebuildId = rebuildId;
                }

				// Clear ALL pending requests (local database only)
				await _embeddingRepository.ClearAllPendingRequestsAsync();

				// Set up cancellation token
				_indexingCancellationTokenSource?.Cancel();
				// Any earlier collection on this instance is cancelled before the new source is
				// created, so its batch callback returns at its next cancellation check.
				_indexingCancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = _indexingCancellationTokenSource.Token;

				// Initialize local state
				var encoding = SharpToken.GptEncoding.GetEncoding("cl100k_base");
			    // Per-request token ceiling. Without settings it is 8100, and image rows lower it
			    // further below.
			    var maxInputTokens = _ixrovikSettings?.GetEmbeddingsMaxInputTokens() ?? 8100;
                // Freezes the current embedding settings (model, dimensions, image support) into a
                // generation record tied to this rebuild id. The id returned by
                // CreateGenerationAsync is stamped on every request staged below.
                var generation = _generationResolver.SnapshotCurrentSettings(rebuildId);
                var generationId = await _embeddingRepository.CreateGenerationAsync(generation);
                // Media items stage as kind="image" requests only when the
                // current generation supports images.
                var stageImages = generation.SupportsImages;
                // Published so ActivateGenerationAsync, DeleteGenerationAsync and the cancellation
                // branch know which generation this session writes.
                lock (_stagingLock)
                {
                    _currentGenerationId = generationId;
                }
                // Records which generation this rebuild writes into and whether image rows will be
                // staged as images.
                _traceLog?.Info<EmbeddingIndexBuilder>(
                    $"Rebuild {rebuildId} collecting into generation {generationId} " +
                    $"(model '{generation.ModelName}', dimensions {generation.Dimensions?.ToString() ?? "provider default"}, " +
                    $"images {(stageImages ? "enabled" : "disabled")}).");

				// Progress reporting + WS broadcast
				var progress = new Progress<CollectionProgress>(p =>
				{
				    // Progress<T> posts the callback to the captured synchronization context or
				    // the thread pool, so it can run beside the batch callback. The counters are
				    // therefore written under the collection lock.
				    lock (_collectionLock)
				    {
				        // Sync collection counters from progress
				        if (p.TotalItemsProcessed.HasValue)
				        {
				            // Only a report that carries a count moves the language-version
				            // counter; reports without one just update the status text.
				            _collectionLanguageVersionsProcessed = p.TotalItemsProcessed.Value;
				        }
				        _collectionStatus = $"{p.Phase}: {p.Message}";
				    }
				    Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", IsActive = true, Status = $"{p.Phase}: {p.Message}", ItemsProcessed = _collectionItemsProcessed, LanguageVersionsProcessed = p.TotalItemsProcessed ?? 0 });
				});

				// Batch bookkeeping shared by the callback invocations: totalBatches keeps the
				// highest batch number seen, and itemsInCurrentBatch drives the every-50
				// broadcast.
				int totalBatches = 0;
				int currentBatch = 0;
				int itemsInCurrentBatch = 0;

				// Process items in batches
				await _itemCollectionService.CollectAllItemsAsync(
					batchSize: 45000,
					onBatchReady: async batch =>
					{
						// A cancelled run ignores every batch still delivered, so nothing more is
						// staged.
						if (cancellationToken.IsCancellationRequested) return;

						currentBatch = batch.BatchNumber;
						if (batch.BatchNumber > totalBatches)
						{
							totalBatches = batch.BatchNumber;
						}
						// Reset at each batch so the 50-item broadcast rhythm restarts per batch.
						itemsInCurrentBatch = 0;
						
						lock (_collectionLock)
						{
						    _collectionStatus = $"Processing batch {batch.BatchNumber} ({batch.Items.Count:N0} items)";
						}
						
						// Reports the staged count so far, not the number of items read, as
						// ItemsProcessed.
						Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "staging", IsActive = true, Status = $"Processing batch {currentBatch}", CurrentBatch = currentBatch, ItemsProcessed = stagedCount, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed });

                        // Every content read for this batch runs inside the scope that
                        // SystemContentScope.Enter opens, and the scope is disposed when the
                        // batch's item loop ends.
                        using (SystemContentScope.Enter())
                        {
                            // Resolved once per batch with GetService, so it may be null; it is
                            // passed through as is to the text resolver.
                            var pageEmbeddingBuilder = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider.GetService<IPageEmbeddingTextBuilder>();

                            // Rows are grouped by store and item id, so all language rows of one
                            // item within this batch are compared together and at most one request
                            // is staged per group.
                            foreach (var itemGroup in batch.Items.GroupBy(x => new ContentItemAddress(x.Store, x.ItemId)))
                            {
                                // Leaves the item loop for this batch; later batches are skipped
                                // by the check at the top of the callback.
                                if (cancellationToken.IsCancellationRequested) break;

                                var itemId = itemGroup.Key.ItemId;
                                var contentStore = itemGroup.Key.StoreId;

                                // Per-item selection state. It starts fresh for each item group,
                                // with bestScore at -1 so any nonempty text beats it.
                                string bestLanguage = null;
                                string bestText = null;
                                int bestScore = -1;
                                string itemName = null;
                                string itemPath = null;
                                ContentStub bestRow = null;

                                // The build scope spans only the language loop that follows. Each
                                // distinct language is visited once, using the first row in that
                                // language.
                                using (EmbeddingBuildScope.Begin())
                                foreach (var languageGroup in itemGroup.GroupBy(x => x.Language).Select(g => g.First()))
                                {
                                    // Each language has its own try, so one unreadable language
                                    // version is logged and the others are still scored.
                                    try
                                    {
                                        // The row is re-read by store, item id and language. A
                                        // missing row, or one that resolves to a different store,
                                        // is skipped.
                                        ContentStub row = ContractBrowseTree.Describe(contentStore, itemId, languageGroup.Language);
                                        if (row == null || !string.Equals(row.Reference.StoreId, contentStore, StringComparison.Ordinal)) continue;
                                        // Rows that the export filters would skip are not embedded
                                        // either.
                                        if (Ixrovik.Export.ItemExportTraversal.ShouldSkipRow(row, _exportFilters)) continue;

                                        // Capture item metadata on first readable row.
                                        if (itemName == null)
                                        {
                                            // Name and path come from the first readable row, even
                                            // if that row later turns out to have no text; they
                                            // only label progress and warnings.
                                            itemName = row.Name;
                                            itemPath = row.Place;
                                        }

                                        // The text that is tokenized, hashed and staged.
                                        string text = EmbeddingTextContentResolver.GetTextForEmbeddingItem(row, pageEmbeddingBuilder);

                                        if (string.IsNullOrWhiteSpace(text))
                                            continue;

                                        // Keep the language version with the longest text.
                                        var score = text.Length;
                                        // Strictly greater, so on equal lengths the language met
                                        // first is kept. For example, with 1,200 characters in
                                        // both "en" and "de", "en" wins when it comes first.
                                        if (score > bestScore)
                                        {
                                            bestScore = score;
                                            bestLanguage = languageGroup.Language;
                                            bestText = text;
                                            bestRow = row;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // The language is dropped, and the item can still be
                                        // staged from another language.
                                        LogError($"Error reading item {itemId} in language {languageGroup?.Language}", ex);
                                    }
                                }

                                // Counts every item group, staged or not, so the 50-item broadcast
                                // fires even when unchanged items are being skipped.
                                itemsInCurrentBatch++;
                                if (itemsInCurrentBatch % 50 == 0)
                                {
                                    Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "staging", IsActive = true, Status = $"Staging items for processing", CurrentItem = itemPath ?? itemName ?? itemId.ToString(), CurrentBatch = currentBatch, ItemsProcessed = stagedCount, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed });
                                }

                                // An item with no usable text in any language stages nothing and
                                // adds no tokens.
                                if (!string.IsNullOrWhiteSpace(bestText))
                                {
                                    // When the generation does not support images, rowForHash is
                                    // null and every item, media included, is staged as text.
                                    var rowForHash = stageImages ? bestRow : null;
                                    // An image needs an image-support generation, a media row, and
                                    // Helper.IsImageMediaItem to agree.
                                    var isImage = rowForHash != null &&
                                                  rowForHash.IsMediaItem &&
                                                  Helper.IsImageMediaItem(rowForHash);
                                    // Image rows reserve tokens for the image itself.
                                    var effectiveMax = isImage ? Math.Max(1, maxInputTokens - 258) : maxInputTokens;
                                    // Image rows get 258 fewer text tokens, with a floor of 1. For
                                    // example, a limit of 8100 leaves 7842 for an image's text.
                                    var tokens = encoding.Encode(bestText);
                                    // Over-limit text is cut to the first effectiveMax tokens and
                                    // decoded back to a string. It is then re-encoded because the
                                    // decoded text may not give the same count, and the warning
                                    // reports that re-encoded count.
                                    if (tokens.Count > effectiveMax)
                                    {
                                        var truncated = tokens.Take(effectiveMax).ToList();
                                        var originalTokens = tokens.Count;
                                        bestText = encoding.Decode(truncated);
                                        tokens = encoding.Encode(bestText);
                                        AddEmbeddingWarning($"Truncated '{itemPath ?? itemName ?? itemId.ToString()}' from {originalTokens} to {tokens.Count} tokens (max {effectiveMax}).");
                                    }

                                    // An image row's hash covers its text plus
                                    // the row's `Blob` field value. The legacy
                                    // hash uses the raw Blob spelling, so an
                                    // embedding stored under that spelling still
                                    // counts as unchanged and is promoted to the
                                    // current hash.
                                    var blobIdentity = isImage ? BlobIdentityOf(bestRow) : null;
                                    // Text rows hash their text alone; image rows hash the text
                                    // together with the Blob value.
                                    var newHash = isImage ? EmbeddingContentHash.ForImage(bestText, blobIdentity) : EmbeddingContentHash.ForText(bestText);
                                    // The legacy hash exists only for image rows; text rows pass
                                    // null.
                                    var legacyHash = isImage ? EmbeddingContentHash.ForImageRawBlobSpelling(bestText, blobIdentity) : null;

                                    // Skip items whose stored embedding in this
                                    // generation already has the same content hash.
                                    if (!forceRegenerate)
                                    {
                                        // A failed lookup or promotion throws into the empty
                                        // catch, so the item is staged as if it had changed.
                                        try
                                        {
                                            // Reads the latest stored hash for this item within
                                            // this rebuild's generation only, so embeddings in
                                            // other generations never count as unchanged.
                                            var stored = await _embeddingRepository.GetLatestContentHashAsync(contentStore, itemId, generationId);
                                            if (EmbeddingContentHash.IsUnchanged(stored, newHash, legacyHash))
                                            {
                                                // Rewrites the stored hash to newHash, passing the
                                                // stored value and generation along.
                                                if (EmbeddingContentHash.ShouldPromote(stored, newHash, legacyHash))
                                                    await _embeddingRepository.UpdateContentHashAsync(contentStore, itemId, newHash, stored, generationId);
                                                // Unchanged items are neither staged nor counted in
                                                // the token total or stagedCount.
                                                continue;
                                            }
                                        }
                                        catch { }
                                    }

                                    // Image requests carry a fixed token estimate for the image itself.
                                    var estimatedTokens = isImage ? tokens.Count + 258 : tokens.Count;

                                    // Image requests add 258 tokens on top of their text. For
                                    // example, 500 text tokens are estimated at 758.
                                    totalEstimatedTokens += estimatedTokens;

                                    // Every request starts as "pending" and carries the rebuild
                                    // id, generation id and content hash used later when the
                                    // embedding is stored.
                                    var request = new StagedEmbeddingRequest
                                    {
                                        RebuildId = rebuildId,
                                        Store = contentStore,
                                        ItemId = itemId,
                                        Language = bestLanguage,
                                        ContentHash = newHash,
                                        TextContent = bestText,
                                        EstimatedTokens = estimatedTokens,
                                        Status = "pending",
                                        Kind = isImage ? "image" : "text",
                                        GenerationId = generationId
                                    };

                                    await _embeddingRepository.StageEmbeddingRequestAsync(request);
                                    // Counts only requests actually written;
                                    // _collectionItemsProcessed mirrors this value under the lock.
                                    stagedCount++;
                                    
                                    lock (_collectionLock)
                                    {
                                        _collectionItemsProcessed = stagedCount;
                                    }
                                    // Broadcasts after every 25th staged request, in addition to
                                    // the 50-item broadcast above.
                                    if (stagedCount % 25 == 0)
                                    {
                                        Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "staging", IsActive = true, Status = $"Staging items for processing", CurrentItem = itemPath ?? itemName, CurrentBatch = currentBatch, ItemsProcessed = stagedCount, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed, PendingCount = stagedCount });
                                    }

                                    // The selection strings are cleared once the item has been
                                    // staged.
                                    bestLanguage = null;
                                    bestText = null;
                                    itemName = null;
                                    itemPath = null;
                                }
                            }
                        }
					},
					progress,
					cancellationToken
				);

				// Get provider info for cost reporting
				var batchPrice = GetBatchInputTokenPrice();
				var directPrice = GetNormalInputTokenPrice();
				// Prices are per million tokens. For example, 2,500,000 estimated tokens at 0.13
				// per million cost 0.325.
				var estimatedBatchCost = (totalEstimatedTokens / 1_000_000.0) * (double)batchPrice;
				var estimatedDirectCost = (totalEstimatedTokens / 1_000_000.0) * (double)directPrice;

                string collectionStatus;
                // An empty run also tries to discard the generation it opened, and the status text
                // says whether that happened.
                if (stagedCount == 0)
                {
					collectionStatus = await DescribeEmptyCollectionAsync(generationId);
                }
                else
                {
                    collectionStatus = $"Collection complete - {stagedCount:N0} items staged for processing";
                }

				// Update state
				lock (_collectionLock)
				{
                    // Status and _isCollecting are set together under the lock, so a poll never
                    // sees a finished flag with the in-progress text.
                    _collectionStatus = collectionStatus;
					_isCollecting = false;
				}

                // Broadcast completion
				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "complete", IsActive = false, Status = collectionStatus, ItemsProcessed = stagedCount, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed, PendingCount = stagedCount });

				// The estimates are returned to the caller; staging itself makes no calls to the
				// embedding provider.
				return new CollectAndStageResult
				{
                    RebuildId = rebuildId,
                    RequestCount = stagedCount,
					EstimatedInputTokens = totalEstimatedTokens,
					EstimatedBatchCost = estimatedBatchCost,
					EstimatedDirectCost = estimatedDirectCost
				};
 			}
 			catch (OperationCanceledException)
             {
                 // Reads the session generation under the staging lock, but only when nothing was
                 // staged.
                 int? generationSnapshot;
                 lock (_stagingLock)
                 {
                     // Only a cancelled rebuild that staged nothing discards
                     // the generation it opened.
                     generationSnapshot = stagedCount != 0 ? null : _currentGenerationId;
                 }
                 // The discard outcome and its status text are not used here; the cancellation
                 // status below replaces them.
                 if (generationSnapshot != null)
					await DescribeEmptyCollectionAsync(generationSnapshot.Value);

				lock (_collectionLock)
				{
					// Shows how many requests were staged before the cancellation.
					_collectionStatus = $"Collection cancelled - {stagedCount:N0} items staged";
					_isCollecting = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "cancelled", IsActive = false, Status = $"Collection cancelled - {stagedCount:N0} items staged", ItemsProcessed = stagedCount, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed, PendingCount = stagedCount });

                // A cancelled run reports no cost estimates, though its token total is still
                // returned.
                return new CollectAndStageResult
				{
                    RebuildId = rebuildId,
                    RequestCount = stagedCount,
					EstimatedInputTokens = totalEstimatedTokens,
					EstimatedBatchCost = 0,
					EstimatedDirectCost = 0
				};
			}
			catch (Exception ex)
			{
				// Any other failure clears the collecting flag and broadcasts the message, then
				// rethrows to the caller.
				lock (_collectionLock)
				{
					_collectionStatus = $"Collection failed: {ex.Message}";
					_isCollecting = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", IsActive = false, Status = $"Collection failed: {ex.Message}" });
				throw;
			}
		}

		/// <summary>
		/// Cancels an in-flight collection.
		/// </summary>
		public Task CancelCollectionAsync()
		{
			// Any exception from Cancel is ignored, so the status below is always written.
			try
			{
				_indexingCancellationTokenSource?.Cancel();
			}
			catch { }

			// The run is marked as stopped at once. If the running collection then ends through
			// its cancellation branch, that branch writes its own status with the staged count.
			lock (_collectionLock)
			{
				_collectionStatus = "Collection cancelled";
				_isCollecting = false;
			}

			Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "collection", SubPhase = "cancelled", IsActive = false, Status = "Collection cancelled", ItemsProcessed = _collectionItemsProcessed, LanguageVersionsProcessed = _collectionLanguageVersionsProcessed });

			// Nothing is awaited; the method only signals cancellation and updates the status.
			return Task.CompletedTask;
		}

        /// <summary>
        /// Phase 2: Starts the queue processor that generates embeddings for the staged requests.
        /// Items are processed as requests are staged - no waiting for other items in a batch.
        /// </summary>
        /// <param name="mode">Processing mode - Direct or Batch API if supported</param>
        public async Task GenerateEmbeddingsAsync(GenerationMode mode = GenerationMode.Auto)
        {
            // Takes the rebuild id that the last collection published, or one detected earlier
            // from file names.
            string rebuildId;
            lock (_stagingLock)
            {
                rebuildId = _currentRebuildId;
            }

            // Without an id, requests already pending in the database still let the processor
            // start under the label "active_queue". Only when none are pending does the call
            // throw.
            if (string.IsNullOrEmpty(rebuildId))
            {
                // Check if there are existing pending requests from a previous session
                var pendingCount = await _embeddingRepository.GetPendingRequestCountAsync();
                if (pendingCount > 0)
                {
                    rebuildId = "active_queue";
                }
                else
                {
                    throw new InvalidOperationException("No staged rebuild found. Run CollectAndStageAsync first.");
                }
            }

            // Get the embeddings provider (works for any provider, even if not active for search)
            var providerConfig = _ixrovikSettings.GetEmbeddingsProviderConfig();
            // Provider settings and the factory are both required, otherwise the call throws
            // before any state changes.
            if (providerConfig == null || _providerFactory == null)
            {
                throw new InvalidOperationException("Embeddings endpoint not configured");
            }

            // Batch mode requires a provider that supports the batch API
            var useBatchMode = false;
            if (mode == GenerationMode.Batch)
            {
                var embeddingProvider = _providerFactory.GetProvider(providerConfig);
                if (embeddingProvider.SupportsBatchApi(providerConfig))
                {
                    useBatchMode = true;
                }
                else
                {
                    throw new InvalidOperationException($"Provider '{embeddingProvider.ProviderId}' does not support batch API. Use Direct mode instead.");
                }
            }
            // Appears in the status text and the broadcasts below.
            var providerType = useBatchMode ? "batch" : "direct";

            // Update import state
            lock (_importLock)
            {
                // Shares the flag with batch imports. A second start, or a start during an import,
                // returns silently, but only after configuration errors above have been thrown.
                if (_isImporting)
                {
                    // Already processing - just return, don't start another process
                    return;
                }

                _isImporting = true;
                _importStatus = $"Starting queue processor ({providerType} mode)";
                _importStartedAt = DateTime.UtcNow;
                _importSuccessCount = 0;
                _importErrorCount = 0;
                // A fresh error list rather than Clear, so a list handed out before stays as it
                // was.
                _recentImportErrors = new List<string>();
            }

			// Broadcast start
			Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "generation", IsActive = true, Status = $"Starting queue processor ({providerType} mode)", SuccessCount = 0, ErrorCount = 0 });

            // Start the queue processor singleton
            _queueProcessor?.Start(useBatchMode);

            // The processor was started on the previous line; the poller started next takes over
            // the status from here.
            lock (_importLock)
            {
                _importStatus = $"Queue processor started ({providerType} mode) - processing in background";
            }

            // Start the periodic snapshot poller so progress and the processing
            // state keep refreshing without any per-request hooks.
            StartGenerationMonitor(rebuildId, useBatchMode);
        }

        /// <summary>
        /// Stops the current generation process gracefully.
        /// </summary>
        public async Task StopGenerationAsync()
        {
            // The poller is cancelled first, so it can neither report a stop nor try to activate
            // the generation while the processor is being stopped.
            StopGenerationMonitor();

            // Stop the queue processor
            if (_queueProcessor != null)
            {
                await _queueProcessor.StopAsync();
            }

            // Cleared after the processor has stopped, so a new GenerateEmbeddingsAsync can start.
            lock (_importLock)
            {
                _isImporting = false;
                _importStatus = "Stopped";
            }

            Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "generation", IsActive = false, Status = "Queue processor stopped" });
        }

        /// <summary>
        /// Starts the periodic snapshot poller. It runs while a generation is being
        /// written: once the queue and the in-flight batches are empty it stops the
        /// queue processor, broadcasts a final snapshot and tries to activate the
        /// finished generation; when the processor stopped with work left, it
        /// reports that instead.
        /// </summary>
        private void StartGenerationMonitor(string rebuildId, bool useBatchMode)
        {
            // Under the monitor lock, the earlier poller's token is cancelled and its source
            // disposed before a new one is made. The old loop then exits at its next check or
            // delay.
            lock (_generationMonitorLock)
            {
                try { _generationMonitorCts?.Cancel(); } catch { }
                _generationMonitorCts?.Dispose();
                _generationMonitorCts = new CancellationTokenSource();
                var ct = _generationMonitorCts.Token;

                // Fire-and-forget: the loop runs on the thread pool and the caller does not wait
                // for it.
                _ = Task.Run(async () =>
                {
                    // Each pass first checks _isImporting, then reads the processor status, the
                    // staging counts and, in batch mode, the in-flight batches.
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            lock (_importLock)
                            {
                                // Once someone else has cleared the import flag (a stop, or an
                                // earlier completion), the poller ends.
                                if (!_isImporting) return;
                            }

                            var status = await GetQueueProcessorStatusAsync();
                            var stats = await _embeddingRepository.GetAllPendingStagingStatsAsync();
                            // In direct mode there are never in-flight batches, so only the
                            // request counts decide when work is done.
                            var batches = useBatchMode
                                ? await _embeddingRepository.GetInProgressBatchesAsync()
                                : new List<EmbeddingBatchRecord>();
                            // Failed requests are not counted, so a queue holding only failures
                            // counts as drained. Activation then refuses the generation because it
                            // has failures.
                            var queuedRequests = (stats?.PendingRequests ?? 0) +
                                                 (stats?.ProcessingRequests ?? 0);
                            var inFlightBatches = batches?.Count ?? 0;

                            // Drained: the processor is stopped, final counts are copied from its
                            // status, completion is broadcast, and activation is tried.
                            if (queuedRequests == 0 && inFlightBatches == 0)
                            {
                                if (_queueProcessor != null)
                                {
                                    // Any error while stopping is ignored, so the completion
                                    // status is still written.
                                    try { await _queueProcessor.StopAsync(); } catch { }
                                }

                                lock (_importLock)
                                {
                                    _isImporting = false;
                                    _importSuccessCount = status?.ProcessedCount ?? 0;
                                    _importErrorCount = status?.ErrorCount ?? 0;
                                    _recentImportErrors = status?.RecentErrors?.ToList() ?? new List<string>();
                                    // The status text mentions errors only when the processor
                                    // reported any.
                                    _importStatus = _importErrorCount > 0
                                        ? $"Generation completed with {_importErrorCount} error(s)"
                                        : "Generation completed";
                                }

                                Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "generation", IsActive = false, Status = "Generation completed", SuccessCount = status?.ProcessedCount ?? 0, ErrorCount = status?.ErrorCount ?? 0, RecentErrors = status?.RecentErrors?.ToList() ?? new List<string>(), PendingCount = 0 });
                                // Runs after the completion broadcast, so administrators see
                                // "Generation completed" before the activation outcome.
                                await TryActivateFinishedGenerationAsync();
                                return;
                            }

                            // A processor that stopped by itself with work left ends the poller
                            // with a "Generation stopped" status. A null status keeps polling.
                            if (status != null && !status.IsRunning)
                            {
                                // The polling loop was stopped while work is still staged.
                                if (queuedRequests > 0 || inFlightBatches > 0)
                                {
                                    lock (_importLock)
                                    {
                                        _isImporting = false;
                                        _importSuccessCount = status.ProcessedCount;
                                        _importErrorCount = status.ErrorCount;
                                        _recentImportErrors = status.RecentErrors?.ToList() ?? new List<string>();
                                        _importStatus = $"Generation stopped - {status.Status}";
                                    }

                                    // PendingCount here counts pending plus processing requests.
                                    Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "generation", IsActive = false, Status = $"Generation stopped - {status.Status}", SuccessCount = status.ProcessedCount, ErrorCount = status.ErrorCount, RecentErrors = status.RecentErrors?.ToList() ?? new List<string>(), PendingCount = queuedRequests });
                                    return;
                                }
                            }
                        }
                        catch { }

                        // Any exception thrown during a pass is swallowed by the catch before
                        // this, and the loop tries again after the delay.
                        try
                        {
                            // Cancellation during the wait ends the loop instead of throwing out
                            // of the task.
                            await Task.Delay(GenerationMonitorInterval, ct);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            return;
                        }
                    }
                }, ct);
            }
        }

        /// <summary>
        /// Cancels the periodic snapshot poller if it is running.
        /// </summary>
        private void StopGenerationMonitor()
        {
            // Cancel then dispose under the monitor lock, and the field is nulled so a later start
            // has nothing left to cancel.
            lock (_generationMonitorLock)
            {
                try { _generationMonitorCts?.Cancel(); } catch { }
                _generationMonitorCts?.Dispose();
                _generationMonitorCts = null;
            }
        }

        /// <summary>
        /// Gets the current queue processor status.
        /// </summary>
        public QueueProcessorStatus GetQueueProcessorStatus()
        {
            // Without a queue processor, a placeholder status reading "Not initialized" is
            // returned.
            return _queueProcessor?.GetStatus() ?? new QueueProcessorStatus { Status = "Not initialized" };
        }

        /// <summary>
        /// Gets the current queue processor status asynchronously.
        /// </summary>
        public async Task<QueueProcessorStatus> GetQueueProcessorStatusAsync()
        {
            // Same placeholder as the synchronous version when no processor exists.
            if (_queueProcessor == null) return new QueueProcessorStatus { Status = "Not initialized" };
            return await _queueProcessor.GetStatusAsync();
        }

        /// <summary>
        /// Resets failed requests in the database so they are processed again.
        /// </summary>
        public Task<int> RetryFailedRequestsAsync(string rebuildId = null, int limit = 0)
        {
            // Passes the arguments to the repository as they are.
            return _embeddingRepository.RetryFailedRequestsAsync(rebuildId, limit);
        }

		/// <summary>
		/// Gets current pending staging stats for all unprocessed items (regardless of rebuild session).
		/// </summary>
		public async Task<CurrentStagingStats> GetCurrentStagingStatsAsync()
		{
			// Covers all pending and processing requests, whatever rebuild staged them.
			var stats = await _embeddingRepository.GetAllPendingStagingStatsAsync();
			var batchPrice = GetBatchInputTokenPrice();
			var directPrice = GetNormalInputTokenPrice();
			// Same per-million pricing as the collection estimate.
			var estimatedBatchCost = (stats.TotalEstimatedTokens / 1_000_000.0) * (double)batchPrice;
			var estimatedDirectCost = (stats.TotalEstimatedTokens / 1_000_000.0) * (double)directPrice;

			// Pending count includes requests already being processed.
			return new CurrentStagingStats
			{
				PendingCount = stats.PendingRequests + stats.ProcessingRequests,
				EstimatedTokens = stats.TotalEstimatedTokens,
				EstimatedBatchCost = estimatedBatchCost,
				EstimatedDirectCost = estimatedDirectCost
			};
		}

		/// <summary>
		/// The threshold is the cosine similarity above which an item's language embeddings share
		/// one stored cluster.
		/// </summary>
		public async Task ProcessCompletedBatchesAsync(float similarityThreshold = 0.92f)
		{
			lock (_importLock)
			{
				// Shares _isImporting with the generation phase, so an import does not start while
				// the queue processor run is active, and vice versa.
				if (_isImporting) return;

				_isImporting = true;
				_importStatus = "Starting import";
				_importStartedAt = DateTime.UtcNow;
				_importSuccessCount = 0;
				_importErrorCount = 0;
				_recentImportErrors = new List<string>();
			}

			Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "import", IsActive = true, Status = "Starting import", SuccessCount = 0, ErrorCount = 0 });

			// The import runs in the background and this method returns once it is scheduled;
			// ExecuteImportAsync catches its own failures.
			_ = Task.Run(async () =>
			{
				await ExecuteImportAsync(similarityThreshold);
			});
		}

		private async Task ExecuteImportAsync(float similarityThreshold = 0.92f)
		{
			// The finally always clears _isImporting. Early returns leave a status that the
			// finally replaces with "Ready", because it does not start with "Import completed" or
			// "Import failed".
			try
			{
				lock (_importLock)
				{
					_importStatus = "Loading completed batches";
				}

				// Batch import needs provider settings, a factory and a provider that supports the
				// batch API; each missing piece ends the import with its own status.
				var providerConfig = _ixrovikSettings.GetEmbeddingsProviderConfig();
				if (providerConfig == null)
				{
					lock (_importLock)
					{
						_importStatus = "No embeddings endpoint configured";
						return;
					}
				}

				IEmbeddingProvider provider;
				try
				{
					if (_providerFactory == null)
					{
						lock (_importLock)
						{
							_importStatus = "Batch import not available (provider factory not configured)";
							return;
						}
					}

					var embeddingProvider = _providerFactory.GetProvider(providerConfig);
					if (embeddingProvider == null || !embeddingProvider.SupportsBatchApi(providerConfig))
					{
						lock (_importLock)
						{
							_importStatus = $"Batch import not available for provider '{embeddingProvider?.ProviderId ?? "unknown"}'";
							return;
						}
					}
				}
				catch
				{
					// Any exception while the provider is being resolved ends the import with this
					// status.
					lock (_importLock)
					{
						_importStatus = "Batch import not available (provider detection failed)";
						return;
					}
				}

				lock (_importLock)
				{
					_importStatus = "Fetching batch list from provider";
				}

				// Track all completed and failed batches
				var allEmbeddings = new List<(string Store, Guid ItemId, int GenerationId, string Language, float[] Embedding, byte[] ContentHash, DateTime CreatedAt)>();
				// Outputs whose embeddings were downloaded and correlated
				var resolvedOutputs = new HashSet<string>(StringComparer.Ordinal);

				// Resolved again for client creation, after the capability check above.
				provider = _providerFactory.GetProvider(providerConfig);

				// The client is disposed when the block ends, including early returns.
				using (var client = provider.CreateClient(providerConfig))
				{
					// Cast to batch client - this should be safe since we checked SupportsBatchApi
					var batchClient = client as IBatchEmbeddingClient;
					// The provider claims batch support, but the client must also implement
					// IBatchEmbeddingClient.
					if (batchClient == null)
					{
						lock (_importLock)
						{
							_importStatus = "Batch import not available (provider client is not batch-capable)";
							return;
						}
					}

					// List files to identify batches created by Ixrovik
					var allFiles = await batchClient.ListFilesAsync(100);

					// Detect current rebuild ID
					var currentRebuildId = GetOrDetectCurrentRebuildId(allFiles);

					// List batches
					var allBatches = await batchClient.ListBatchesAsync(100);

					// Filter to only current rebuild batches
					if (!string.IsNullOrEmpty(currentRebuildId))
					{
						// Keeps batches whose input file name starts with the instance prefix plus
						// the rebuild id and an underscore. For example, id X gives a prefix
						// ending in "X_".
						var currentRebuildPrefix = InstanceFilenamePrefix + currentRebuildId + "_";
						var currentRebuildFileIds = new HashSet<string>(
							allFiles.Where(f => f.Filename != null && f.Filename.StartsWith(currentRebuildPrefix)).Select(f => f.Id));
						// With no rebuild id, the list is not filtered and every listed batch is
						// considered.
						allBatches = allBatches.Where(b => currentRebuildFileIds.Contains(b.InputFileId)).ToList();
					}

					// Only batches in status "completed" (any case) that have an output file are
					// imported.
					var completedWithOutput = allBatches.Where(b => string.Equals(b.Status, "completed", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(b.OutputFileId)).ToList();

					// Skip batches whose output has already been imported, so a later
					// import does not download and store it again.
					var unprocessedCompleted = new List<ProviderBatchInfo>();
					// Outputs already recorded as processed are skipped, so a repeated import does
					// not store the same embeddings twice.
					foreach (var b in completedWithOutput)
					{
						try
						{
							if (await _embeddingRepository.IsOutputProcessedAsync(b.OutputFileId)) continue;
						}
						catch { /* tracking read failed - fall through and import */ }
						unprocessedCompleted.Add(b);
					}
					// Only the unprocessed completed batches go on from here.
					completedWithOutput = unprocessedCompleted;

					// Nothing new to import; the finally then resets the status to "Ready".
					if (completedWithOutput.Count == 0)
					{
						lock (_importLock)
						{
							_importStatus = "No completed batches found";
						}
						return;
					}

					lock (_importLock)
					{
						_importStatus = $"Processing {completedWithOutput.Count} completed batches";
					}

					Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "import", IsActive = true, Status = $"Processing {completedWithOutput.Count} completed batches" });

					// Process each successfully completed batch
					var processedBatches = 0;
					// Each batch has its own try: a failed batch is logged, stays out of
					// resolvedOutputs and is therefore retried by a later import.
					foreach (var batch in completedWithOutput)
					{
						try
						{
							lock (_importLock)
							{
								processedBatches++;
								_importStatus = $"Downloading batch {processedBatches}/{completedWithOutput.Count}";
							}

							// The local batch record links the provider batch to its staged
							// requests.
							var dbBatch = await _embeddingRepository.GetBatchByProviderIdAsync(batch.BatchId);

						    if (dbBatch == null)
						        throw new InvalidOperationException("Batch has no durable staged request coordinates.");

							var stagedRequests = await _embeddingRepository.GetRequestsByBatchIdAsync(dbBatch.Id);

							// Every staged request must carry a store; one without a store rejects
							// the whole batch.
							if (stagedRequests.Count == 0 || stagedRequests.Any(r => string.IsNullOrWhiteSpace(r.Store)))
									throw new InvalidOperationException("Batch contains unresolved legacy content coordinates.");

							// Keys each staged request by the custom id it was submitted under.
							// Two requests mapping to the same id make ToDictionary throw, and
							// that fails this batch.
							var correlated = stagedRequests.ToDictionary(
								EmbeddingBatchCorrelation.CreateCustomId, StringComparer.Ordinal);

							var parsed = await batchClient.DownloadBatchResultsAsync(batch.OutputFileId);
							// One result without a matching staged request fails the whole batch,
							// so ImportedEmbeddings can index the dictionary without missing keys.
							if (parsed.Any(p => p.CustomId == null || !correlated.ContainsKey(p.CustomId)))
							    throw new InvalidOperationException("Batch output cannot be correlated to its staged requests.");

							// Results without an embedding, and stores excluded from the index,
							// are dropped here. All rows get the provider batch's creation time.
							allEmbeddings.AddRange(ImportedEmbeddings(parsed, correlated, batch.CreatedAt, _storeExclusions));
							// Marked only after download, correlation and mapping have all
							// succeeded.
							resolvedOutputs.Add(batch.OutputFileId);
						}
						catch (Exception ex)
						{
							// The error is logged and the next batch is processed.
							LogError($"Error downloading/parsing output file for batch {batch.BatchId}: {ex.Message}", ex);
						}
					}

					lock (_importLock)
					{
						_importStatus = $"Clustering and storing {allEmbeddings.Count} embeddings";
					}

					// Returns before the marking loop, so no output from this run is recorded as
					// processed on this path.
					if (allEmbeddings.Count == 0)
					{
						return;
					}

					// Group embeddings per item and generation
					var groupedByItem = allEmbeddings.GroupBy(e => (e.Store, e.ItemId, e.GenerationId));

					// Used only for the "Processing item n/m" status.
					var processedItems = 0;
					var totalItems = groupedByItem.Count();

					// Each item and generation is replaced as a whole; a failure is logged and the
					// next item continues.
					foreach (var itemGroup in groupedByItem)
					{
						try
						{
							lock (_importLock)
							{
								processedItems++;
								_importStatus = $"Processing item {processedItems}/{totalItems}";
							}

							// Replace the item's clusters as a whole: a content change can
							// leave fewer language clusters than last time, and per-cluster
							// delete-then-insert keys cannot notice the leftovers. The
							// content hash is stored on every cluster row.
							await _embeddingRepository.RemoveEmbeddingsAsync(itemGroup.Key.Store, itemGroup.Key.ItemId, itemGroup.Key.GenerationId);
							// Groups the item's language embeddings whose cosine similarity
							// reaches the threshold.
							var clusters = ClusterEmbeddingsBySimilarity(itemGroup.Select(e => (e.ItemId, e.Language, e.Embedding)).ToList(), similarityThreshold);
							// The size of the largest cluster decides which clusters are stored
							// without a language list.
							var maxLanguages = clusters.Max(c => c.Languages.Count);
							// All clusters of the item get the earliest creation time among its
							// embeddings.
							var earliestCreatedAt = itemGroup.Min(e => e.CreatedAt);
							// The first non-null content hash of the item is stored on every
							// cluster row.
							var anyHash = itemGroup.Select(e => e.ContentHash).FirstOrDefault(h => h != null);

							foreach (var cluster in clusters)
							{
								// Largest clusters get an empty language string, the others a
								// comma-joined list. For example, clusters {en, de, fr} and {ja}
								// store "" and "ja"; two clusters tied for largest both store "".
								var languageString = cluster.Languages.Count == maxLanguages ? "" : string.Join(",", cluster.Languages);
								await _embeddingRepository.StoreEmbeddingAsync(itemGroup.Key.Store, itemGroup.Key.ItemId, languageString, cluster.RepresentativeEmbedding, earliestCreatedAt, anyHash, itemGroup.Key.GenerationId);
							}
						}
						catch (Exception ex)
						{
							// The error is logged and the loop moves on to the next item.
							LogError($"Error storing embeddings for item {itemGroup.Key}: {ex.Message}", ex);
							continue;
						}
					}

					// Mark the outputs that were downloaded and correlated as processed, so
					// another import won't download and re-import them.
					foreach (var b in completedWithOutput)
					{
						// Outputs that failed earlier are not marked, so a later import picks them
						// up again.
						if (!resolvedOutputs.Contains(b.OutputFileId)) continue; // output failed to import - leave it for a later import
						// A failed insert is ignored, so that output is imported again next time.
						try { await _embeddingRepository.MarkOutputProcessedAsync(b.OutputFileId, b.BatchId, currentRebuildId); }
						catch { /* tracking insert failed - a later import re-imports it */ }
					}
				}

				lock (_importLock)
				{
					// Success counts downloaded embeddings (one per language version), not stored
					// clusters or items.
					var totalSuccess = allEmbeddings.Count;

					_importStatus = $"Import completed - processed {allEmbeddings.Count} embeddings";
					_importSuccessCount = totalSuccess;
					_isImporting = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "import", IsActive = false, Status = $"Import completed - processed {allEmbeddings.Count} embeddings", SuccessCount = allEmbeddings.Count, ErrorCount = 0 });
			}
			catch (Exception ex)
			{
				lock (_importLock)
				{
					_importStatus = $"Import failed: {ex.Message}";
					_isImporting = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "import", IsActive = false, Status = $"Import failed: {ex.Message}" });

				LogError($"Import failed: {ex.Message}", ex);
			}
			finally
			{
				// _isImporting is cleared again here on every path, including early returns inside
				// the lock blocks.
				lock (_importLock)
				{
					_isImporting = false;

					// Keep completion status visible for at least 2 minutes
					if (_importStatus.StartsWith("Import completed") || _importStatus.StartsWith("Import failed"))
					{
						// Completion and failure statuses stay for two minutes; the delayed reset
						// clears them only if no new import has started by then.
						ResetImportStatusAfterDelay();
					}
					else
					{
						_importStatus = "Ready";
						_importStartedAt = null;
					}
				}
			}
		}

        /// <summary>
        /// The generation being built, or else the active one; 0 when there is neither.
        /// </summary>
        private async Task<int> ResolveWorkingGenerationIdAsync()
        {
            // A generation being built is preferred, so centroid work and reassignments go to the
            // next index before it is live.
            var building = await _embeddingRepository.GetBuildingGenerationAsync();
            if (building != null)
                return building.GenerationId;

            var active = await _embeddingRepository.GetActiveGenerationAsync();
            // 0 when there is neither a building nor an active generation.
            return active?.GenerationId ?? 0;
        }

        /// <summary>
        /// Cutover: switches the active generation, after repopulating that generation's
        /// centroids against its own data (they describe the same embeddings
        /// and may change dimension, so they cannot be shared across
        /// generations).
        /// </summary>
        public async Task<GenerationActivationResult> ActivateGenerationAsync(int? generationId = null)
        {
            // Without an id, the building generation is activated, or else the active one, which
            // returns early below.
            var targetId = generationId ?? await ResolveWorkingGenerationIdAsync();
            var target = await _embeddingRepository.GetGenerationAsync(targetId);
            if (target == null)
            {
                return new GenerationActivationResult { Success = false, Message = $"Generation {targetId} does not exist." };
            }
            // An already active generation is reported as success without repopulating centroids
            // or deleting anything.
            if (string.Equals(target.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                return new GenerationActivationResult { Success = true, GenerationId = targetId, Message = "Generation is already active." };
            }

            // A generation with pending, processing or failed requests is not
            // activated: its centroids would be populated from a partial set.
            var queue = await _embeddingRepository.GetGenerationQueueStatsAsync(targetId);
            // Failed requests count as unfinished, so they must be retried before the generation
            // can go live.
            var unfinished = (queue?.PendingRequests ?? 0)
                + (queue?.ProcessingRequests ?? 0)
                + (queue?.FailedRequests ?? 0);
            if (unfinished > 0)
            {
                return new GenerationActivationResult
                {
                    Success = false,
                    GenerationId = targetId,
                    PendingRequests = queue?.PendingRequests ?? 0,
                    ProcessingRequests = queue?.ProcessingRequests ?? 0,
                    FailedRequests = queue?.FailedRequests ?? 0,
                    Message = $"Generation {targetId} still has {unfinished:N0} unfinished requests " +
                              $"({queue?.PendingRequests ?? 0} pending, {queue?.ProcessingRequests ?? 0} processing, {queue?.FailedRequests ?? 0} failed). " +
                              "Retry the failures or wait for the queue to drain."
                };
            }

            var indexedItems = await _embeddingRepository.GetIndexedItemCountAsync(targetId);
            // An empty generation is never activated.
            if (indexedItems == 0)
            {
                return new GenerationActivationResult { Success = false, GenerationId = targetId, Message = $"Generation {targetId} contains no embeddings." };
            }

            // Read before the switch so the previous generation can be deleted afterwards.
            var previouslyActive = await _embeddingRepository.GetActiveGenerationAsync();

            // Populate the target generation's centroids before the switch.
            await ExecuteCentroidsPopulationAsync(DefaultCentroidCount, targetId);
            // Centroid population above catches and logs its own failures, so the switch happens
            // even when population fails.
            await _embeddingRepository.ActivateGenerationAsync(targetId);

            _traceLog?.Info<EmbeddingIndexBuilder>(
                $"Activated embedding generation {targetId} ({indexedItems:N0} items). " +
                $"Previous generation: {previouslyActive?.GenerationId.ToString() ?? "none"}.");

            // Remove the previously active generation and all older ones.
            var generations = await _embeddingRepository.GetGenerationsAsync();
            // Deletes the previously active generation and every lower id. For example, active 9
            // and target 7 delete 9 and everything below 7, while 8 stays.
            var superseded = generations
                .Where(g => g.GenerationId != targetId &&
                            (g.GenerationId == previouslyActive?.GenerationId || g.GenerationId < targetId))
                .Select(g => g.GenerationId)
                .ToList();
            // Each deletion has its own try, so one failure is logged and the rest still go.
            foreach (var id in superseded)
            {
                try
                {
                    await _embeddingRepository.DeleteGenerationAsync(id);
                }
                catch (Exception ex)
                {
                    LogError($"Failed to clean up superseded generation {id}", ex);
                }
            }

            lock (_stagingLock)
            {
                // After activation no session generation is tracked for the rebuild.
                _currentGenerationId = null;
            }

            return new GenerationActivationResult
            {
                Success = true,
                GenerationId = targetId,
                IndexedItemCount = indexedItems,
                Message = $"Generation {targetId} is now active ({indexedItems:N0} items)."
            };
        }

        /// <summary>
        /// Called when a rebuild ends normally: activates the generation being
        /// built, so a successful run goes live without anyone switching
        /// generations by hand. When activation is refused and the generation
        /// is empty, it is discarded; the outcome is broadcast either way.
        /// </summary>
        private async Task TryActivateFinishedGenerationAsync()
        {
            // Runs at the end of the poller, so any failure is logged and never escapes into the
            // background task.
            try
            {
                // Only a generation still in the building state is considered; without one there
                // is nothing to activate.
                var building = await _embeddingRepository.GetBuildingGenerationAsync();
                if (building == null)
                {
                    return;
                }

                var result = await ActivateGenerationAsync(building.GenerationId);
                if (result.Success)
                {
                    _traceLog?.Info<EmbeddingIndexBuilder>($"Rebuild finished; {result.Message}");
                }
                else
                {
                    _traceLog?.Info<EmbeddingIndexBuilder>($"Rebuild finished but was not activated: {result.Message}");
                }

                // An empty generation would block the next rebuild as the
                // building slot, so it is removed here; nonempty generations
                // that were not activated stay.
                var discardedEmpty = false;
                if (!result.Success)
                {
                    // Only empty generations up to this one are discarded; a refused generation
                    // with embeddings or outstanding requests remains.
                    var discarded = await DiscardEmptyGenerationsAsync(_embeddingRepository, building.GenerationId);
                    if (discarded.Contains(building.GenerationId))
                    {
                        lock (_stagingLock)
                        {
                            // The session id is cleared only if it still points at the discarded
                            // generation.
                            if (_currentGenerationId == building.GenerationId)
                                _currentGenerationId = null;
                        }
                        discardedEmpty = true;
                        result = new GenerationActivationResult
                        {
                            Success = false,
                            GenerationId = building.GenerationId,
                            Message = $"Rebuild found nothing to index; the empty generation {building.GenerationId} was discarded."
                        };
                        _traceLog?.Info<EmbeddingIndexBuilder>(result.Message);
                    }
                }

                // A discarded empty generation is reported without the "Not activated" prefix,
                // because its message already explains the outcome.
                Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "activation", IsActive = false, Status = result.Success || discardedEmpty ? result.Message : $"Not activated: {result.Message}" });
            }
            catch (Exception ex)
            {
                // Logged only; the caller continues.
                LogError("Automatic activation of the rebuilt generation failed", ex);
            }
        }

        /// <summary>
        /// The status an empty collection reports. The generation the rebuild
        /// opened is discarded here when it is empty, so it does not remain as
        /// the building slot.
        /// </summary>
        private async Task<string> DescribeEmptyCollectionAsync(int generationId)
        {
            IReadOnlyList<int> discarded;
            try
            {
                // A failing discard is treated as if nothing had been discarded, so the plain "0
                // items" status is returned.
                discarded = await DiscardEmptyGenerationsAsync(_embeddingRepository, generationId);
            }
            catch (Exception ex)
            {
                LogError($"Discarding the empty generation {generationId} failed", ex);
                discarded = Array.Empty<int>();
            }

            // The generation was kept (for example, it still has requests or embeddings) or was
            // not found among the building ones.
            if (!discarded.Contains(generationId))
                return "Collection complete - 0 items staged for processing";

            lock (_stagingLock)
            {
                // Only clears the session id when it still names this generation.
                if (_currentGenerationId == generationId)
                    _currentGenerationId = null;
            }

            _traceLog?.Info<EmbeddingIndexBuilder>($"Rebuild collected nothing to index; generation {generationId} was discarded.");
            return $"Collection complete - nothing to index; the empty generation {generationId} was discarded";
        }

        /// <summary>
        /// Removes building generations up to a generation id that have no
        /// embeddings and no outstanding work. Pending, processing or failed
        /// requests, or any indexed item, keep the generation.
        /// </summary>
        internal static async Task<IReadOnlyList<int>> DiscardEmptyGenerationsAsync(IEmbeddingRepository repository, int upToGenerationId)
        {
            // A null repository gives an empty result.
            var discarded = new List<int>();
            if (repository == null) return discarded;

            var generations = await repository.GetGenerationsAsync();
            // A null generation list is treated as empty.
            foreach (var generation in generations ?? new List<EmbeddingGeneration>())
            {
                if (generation == null) continue;
                // Only ids up to the given one are candidates. For example, with a limit of 6,
                // building generations 4 and 6 are checked and 8 is left alone.
                if (generation.GenerationId > upToGenerationId) continue;
                // Only generations in the "building" state (any case) are removed; active or other
                // states are never touched.
                if (!string.Equals(generation.Status, "building", StringComparison.OrdinalIgnoreCase)) continue;

                var queue = await repository.GetGenerationQueueStatsAsync(generation.GenerationId);
                // Failed requests count as outstanding work, like pending and processing ones.
                var hasWork = (queue?.PendingRequests ?? 0) +
                              (queue?.ProcessingRequests ?? 0) +
                              (queue?.FailedRequests ?? 0);
                if (hasWork > 0) continue;

                var indexed = await repository.GetIndexedItemCountAsync(generation.GenerationId);
                if (indexed > 0) continue;

                // Both checks passed: the generation has no queued work and no indexed items.
                await repository.DeleteGenerationAsync(generation.GenerationId);
                discarded.Add(generation.GenerationId);
            }
            return discarded;
        }

        /// <summary>
        /// Deletes a generation that is neither active nor being rebuilt.
        /// </summary>
        public async Task<GenerationActivationResult> DeleteGenerationAsync(int generationId)
        {
            var target = await _embeddingRepository.GetGenerationAsync(generationId);
            if (target == null)
            {
                return new GenerationActivationResult { Success = false, GenerationId = generationId, Message = $"Generation {generationId} does not exist." };
            }

            // The active generation can never be deleted here.
            if (string.Equals(target.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                return new GenerationActivationResult { Success = false, GenerationId = generationId, Message = $"Generation {generationId} is serving queries and cannot be deleted." };
            }

            bool rebuilding;
            int? sessionGenerationId;
            // A rebuild counts as running while collecting or while the import flag is set, which
            // the generation phase also sets. Each lock is taken and released separately.
            lock (_collectionLock) { rebuilding = _isCollecting; }
            lock (_importLock) { rebuilding = rebuilding || _isImporting; }
            lock (_stagingLock) { sessionGenerationId = _currentGenerationId; }
            // Refused only when a rebuild is running and the target is its session generation;
            // other building generations can still be deleted.
            if (rebuilding && sessionGenerationId == generationId)
            {
                return new GenerationActivationResult { Success = false, GenerationId = generationId, Message = $"Generation {generationId} is still being rebuilt. Stop the rebuild first." };
            }

            await _embeddingRepository.DeleteGenerationAsync(generationId);
            _traceLog?.Info<EmbeddingIndexBuilder>($"Deleted embedding generation {generationId}.");
            return new GenerationActivationResult { Success = true, GenerationId = generationId, Message = $"Generation {generationId} was deleted." };
        }

		/// <summary>
		/// Populates the database with centroids for the working generation and
		/// reassigns every embedding's cluster id to its nearest centroid.
		/// Runs in the background; status updates are shared statically.
		/// </summary>
		/// <param name="k">Number of centroids to create</param>
		public async Task PopulateCentroidsAsync(int k)
		{
			lock (_centroidsLock)
			{
				// A second request while one is running returns silently.
				if (_isPopulatingCentroids) return;

				_isPopulatingCentroids = true;
				_centroidsStatus = "Starting centroids population";
				_centroidsStartedAt = DateTime.UtcNow;
			}

			Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = true, Status = "Starting centroids population" });

			// Runs in the background. The working generation is resolved there, so it is whichever
			// one is building or active when the task starts.
			_ = Task.Run(async () =>
			{
                var generationId = await ResolveWorkingGenerationIdAsync();
				await ExecuteCentroidsPopulationAsync(k, generationId);
			});
		}

		private async Task ExecuteCentroidsPopulationAsync(int k, int generationId)
		{
			try
			{
				lock (_centroidsLock)
				{
					// Population and reassignment run in this order; reassignment needs the new
					// centroids to find each embedding's nearest one.
					_centroidsStatus = $"Populating {k} centroids";
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = true, Status = $"Populating {k} centroids" });

				// The repository computes k centroids from this generation's embeddings.
				await _embeddingRepository.PopulateCentroidsAsync(k, generationId);

				lock (_centroidsLock)
				{
					_centroidsStatus = "Reassigning cluster IDs";
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = true, Status = "Reassigning cluster IDs" });

				// Reassign all cluster ids to their nearest centroids.
				// Throttle to at most one status update per second.
				var lastBroadcast = DateTime.MinValue;
				await ReassignAllClusterIdsAsync(2000, (processed, total) =>
				{
					// Throttles to one update per second. The first call always passes because
					// lastBroadcast starts at DateTime.MinValue.
					if ((DateTime.UtcNow - lastBroadcast).TotalSeconds < 1) return;
					lastBroadcast = DateTime.UtcNow;
					// For example, 1,500 of 6,000 processed gives 25%. A total of 0 gives 0
					// instead of a division by zero.
					var pct = total > 0 ? (int)Math.Round(100.0 * processed / total) : 0;
					lock (_centroidsLock)
					{
						_centroidsStatus = $"Reassigning cluster IDs ({pct}%)";
					}
					Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = true, Status = $"Reassigning cluster IDs: {processed:N0} / {total:N0} ({pct}%)" });
				}, generationId);

				var completionStatus = $"Centroids population completed - {k} centroids created";
				lock (_centroidsLock)
				{
					_centroidsStatus = completionStatus;
					_isPopulatingCentroids = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = false, Status = completionStatus });
			}
			catch (Exception ex)
			{
				lock (_centroidsLock)
				{
					_centroidsStatus = $"Centroids population failed: {ex.Message}";
					_isPopulatingCentroids = false;
				}

				Websockets.BroadcastMessageToAdministrators("index-rebuild-status", new Ixrovik.Models.IndexRebuildStatusPayload { Phase = "centroids", IsActive = false, Status = $"Centroids population failed: {ex.Message}" });

				LogError($"Centroids population failed: {ex.Message}", ex);
			}
			finally
			{
				lock (_centroidsLock)
				{
					// The flag is cleared again in case neither branch above reached its own
					// reset.
					if (_isPopulatingCentroids)
					{
						_isPopulatingCentroids = false;
					}

					// Success and failure both schedule a reset to "Ready" two minutes later; the
					// delayed task is not awaited.
					Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
					{
						lock (_centroidsLock)
						{
							_centroidsStatus = "Ready";
							_centroidsStartedAt = null;
						}
					});
				}
			}
		}

		/// <summary>
		/// Reassigns all cluster_ids to their nearest centroids using streaming batch processing.
		/// Useful after adjusting centroids or similarity thresholds.
		/// </summary>
        /// <param name="generationId">Embedding generation to reassign; defaults to the working generation.</param>
		public async Task ReassignAllClusterIdsAsync(int batchSize = 2000, Action<int, int> onProgress = null, int? generationId = null)
		{
		    // Without an explicit generation, the building generation is used, or else the active
		    // one.
		    var targetGenerationId = generationId ?? await ResolveWorkingGenerationIdAsync();

            // Runs in batches of batchSize, and onProgress receives processed and total counts.
            await _embeddingRepository.ReassignAllClusterIdsAsync(batchSize, onProgress, targetGenerationId);
		}

        public async Task<IList<BatchInfo>> GetActiveBatchesAsync()
        {
            var providerConfig = _ixrovikSettings.GetEmbeddingsProviderConfig();
            // Missing configuration, factory, batch support or a batch-capable client each produce
            // an empty list instead of an error.
            if (providerConfig == null) return new List<BatchInfo>();

            // Detect provider and ensure it supports batch API
            try
            {
                if (_providerFactory == null) return new List<BatchInfo>();
                var embeddingProvider = _providerFactory.GetProvider(providerConfig);
                if (embeddingProvider == null || !embeddingProvider.SupportsBatchApi(providerConfig))
                    return new List<BatchInfo>();
            }
            catch
            {
                return new List<BatchInfo>();
            }

            // Resolved again for the client, after the capability check.
            var embeddingProviderForBatches = _providerFactory.GetProvider(providerConfig);
            using (var client = embeddingProviderForBatches.CreateClient(providerConfig))
            {
                var batchClient = client as IBatchEmbeddingClient;
                if (batchClient == null) return new List<BatchInfo>();

                var allFiles = await batchClient.ListFilesAsync(100);
                var allFileIds = new HashSet<string>(allFiles.Select(f => f.Id));
                // May also cache a detected rebuild id in the shared staging field.
                var currentRebuildId = GetOrDetectCurrentRebuildId(allFiles);

                var allBatches = await batchClient.ListBatchesAsync(100);

                // With a known rebuild id only that rebuild's files count; without one, every file
                // carrying this instance's prefix does.
                var prefix = InstanceFilenamePrefix + (string.IsNullOrEmpty(currentRebuildId) ? "" : currentRebuildId + "_");
                var acceptedFileIds = new HashSet<string>(
                    allFiles.Where(f => f.Filename?.StartsWith(prefix) ?? false).Select(f => f.Id));

                // Keeps batches whose input file is one of the accepted files. Status is
                // lowercased and a null status becomes empty.
                return allBatches
                    .Where(b => acceptedFileIds.Contains(b.InputFileId) &&
                                !(!string.IsNullOrEmpty(b.InputFileId) &&
                                  !allFileIds.Contains(b.InputFileId) &&
                                  !string.IsNullOrEmpty(b.OutputFileId) &&
                                  !allFileIds.Contains(b.OutputFileId)))
                    .Select(b => new BatchInfo
                    {
                        BatchId = b.BatchId,
                        Status = (b.Status ?? string.Empty).ToLowerInvariant(),
                        RequestCount = b.RequestCount,
                        CreatedAt = b.CreatedAt,
                        CompletedAt = b.CompletedAt,
                        ErrorMessage = b.ErrorMessage,
                        FirstErrors = b.FirstErrors?.ToList() ?? new List<string>(),
                        ErrorCount = b.FailedCount
                    })
                    .ToList();
            }
        }

        public ProviderInfo GetProviderInfo()
        {
            try
            {
                var embeddingsProviderConfig = _ixrovikSettings.GetEmbeddingsProviderConfig();
                var embeddingsModelConfig = _ixrovikSettings.GetEmbeddingsModelConfig();
                // The model name is trimmed, and a blank name is shown as "Not configured".
                var embeddingsModelName = embeddingsModelConfig?.ModelName?.Trim();

                // Without settings or a factory, placeholder values are returned and the provider
                // is not touched.
                if (embeddingsProviderConfig == null || _providerFactory == null)
                {
                    return new ProviderInfo
                    {
                        ProviderId = "unknown",
                        SupportsBatchApi = false,
                        EndpointName = "Not configured",
                        ModelItemName = embeddingsModelConfig?.DisplayName ?? embeddingsModelConfig?.Key ?? "Not configured",
                        ModelName = string.IsNullOrWhiteSpace(embeddingsModelName) ? "Not configured" : embeddingsModelName
                    };
                }

                var embeddingsProvider = _providerFactory.GetProvider(embeddingsProviderConfig);
                return new ProviderInfo
                {
                    ProviderId = embeddingsProvider.ProviderId,
                    SupportsBatchApi = embeddingsProvider.SupportsBatchApi(embeddingsProviderConfig),
                    EndpointName = embeddingsProviderConfig.Name,
                    ModelItemName = embeddingsModelConfig?.DisplayName ?? embeddingsModelConfig?.Key ?? "Not configured",
                    ModelName = string.IsNullOrWhiteSpace(embeddingsModelName) ? "Not configured" : embeddingsModelName
                };
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as "error"/"Error" values instead of being
                // thrown.
                LogError("Error getting provider info", ex);
                return new ProviderInfo
                {
                    ProviderId = "error",
                    SupportsBatchApi = false,
                    EndpointName = "Error",
                    ModelItemName = "Error",
                    ModelName = "Error"
                };
            }
        }

        public ImportStatus GetImportStatus()
        {
            lock (_importLock)
            {
                // The error list is copied, so callers cannot change the shared list.
                return new ImportStatus
                {
                    IsImporting = _isImporting,
                    Status = _importStatus,
                    StartedAt = _importStartedAt,
                    SuccessCount = _importSuccessCount,
                    ErrorCount = _importErrorCount,
                    RecentErrors = _recentImportErrors?.ToList() ?? new List<string>()
                };
            }
        }

        public CentroidsStatus GetCentroidsStatus()
        {
            lock (_centroidsLock)
            {
                return new CentroidsStatus
                {
                    IsPopulating = _isPopulatingCentroids,
                    Status = _centroidsStatus,
                    StartedAt = _centroidsStartedAt
                };
            }
        }

        public CollectionStatus GetCollectionStatus()
        {
            // Snapshot warnings under warning lock first
            List<string> warnings;
            // Warnings are copied under their own lock before the collection lock is taken; the
            // two locks are never held together.
            lock (_embeddingWarningsLock)
            {
                warnings = _recentEmbeddingWarnings.ToList();
            }
            
            lock (_collectionLock)
            {
                return new CollectionStatus
                {
                    IsCollecting = _isCollecting,
                    Status = _collectionStatus,
                    StartedAt = _collectionStartedAt,
                    ItemsProcessed = _collectionItemsProcessed,
                    LanguageVersionsProcessed = _collectionLanguageVersionsProcessed,
                    BatchesUploaded = 0, // No longer used
                    RecentWarnings = warnings
                };
            }
        }

		/// <summary>
		/// Adds a warning message to the recent embedding warnings queue.
		/// </summary>
		public static void AddEmbeddingWarning(string warning)
		{
			// Blank warnings are ignored.
			if (string.IsNullOrWhiteSpace(warning)) return;
			lock (_embeddingWarningsLock)
			{
				// At 20 entries the oldest is dropped first, so the 21st warning removes the first
				// one.
				if (_recentEmbeddingWarnings.Count >= MaxRecentEmbeddingWarnings)
				{
					_recentEmbeddingWarnings.RemoveAt(0);
				}
				_recentEmbeddingWarnings.Add(warning);
			}
		}

		/// <summary>
		/// Clears all embedding warnings.
		/// </summary>
		private static void ClearEmbeddingWarnings()
		{
			lock (_embeddingWarningsLock)
			{
				_recentEmbeddingWarnings.Clear();
			}
		}

        /// <summary>
        /// Built on every access from HostSettings.Current. For instance name "site" it is
        /// "alpaca_rebuild_site_".
        /// </summary>
        private string InstanceFilenamePrefix => "alpaca_rebuild_" + InstanceNameForFilename() + "_";

        private string InstanceNameForFilename()
        {
            return HostSettings.Current.InstanceName;
        }

        private string GetOrDetectCurrentRebuildId(IList<ProviderFileInfo> allFiles)
        {
            // Check if we already have a rebuild ID
            lock (_stagingLock)
            {
                // The id already in memory always wins over detection.
                if (!string.IsNullOrEmpty(_currentRebuildId))
                {
                    return _currentRebuildId;
                }
            }

            // Otherwise detect it from the newest file this instance uploaded.
            try
            {
                var instancePrefix = InstanceFilenamePrefix;
                // Candidates are this instance's files, newest first by creation time.
                var rebuildFiles = allFiles
                    .Where(f => f.Filename?.StartsWith(instancePrefix) ?? false)
                    .OrderByDescending(f => f.CreatedAt)
                    .ToList();

                if (rebuildFiles.Any())
                {
                    // The id is the text between the instance prefix and the next underscore. For
                    // example, "alpaca_rebuild_site_A1_part" yields "A1".
                    var firstRebuildFile = rebuildFiles.First().Filename.Substring(instancePrefix.Length);
                    var underscoreIndex = firstRebuildFile.IndexOf('_');
                    // A file with no further underscore yields no id.
                    if (underscoreIndex != -1)
                    {
                        var detectedId = firstRebuildFile.Substring(0, underscoreIndex);
                        lock (_stagingLock)
                        {
                            // Cached in the shared field, so later reads return it without listing
                            // files again.
                            _currentRebuildId = detectedId;
                        }
                        return detectedId;
                    }
                }
            }
            catch (Exception ex)
            {
                // A detection error is logged, and null is returned.
                LogError($"Error detecting current rebuild ID: {ex.Message}", ex);
            }

            return null;
        }

        /// <summary>
        /// Maps parsed provider embeddings to staged store coordinates.
        /// </summary>
        /// <remarks>
        /// Results without an embedding are dropped, and store-level indexing
        /// exclusions are applied here as well, before anything is persisted.
        /// </remarks>
        internal static IEnumerable<(string Store, Guid ItemId, int GenerationId, string Language, float[] Embedding, byte[] ContentHash, DateTime CreatedAt)> ImportedEmbeddings(
            IEnumerable<EmbeddingResult> parsed,
            IReadOnlyDictionary<string, StagedEmbeddingRequest> correlated,
            DateTime batchCreatedAt,
            IEnumerable<IEmbeddingStoreExclusion> exclusions)
        {
            // Results with a null or empty embedding are dropped before the dictionary lookup. The
            // caller has already checked that every custom id is present.
            var description = (from p in parsed
                               where p?.Embedding != null && p.Embedding.Length > 0
                               select (request: correlated[p.CustomId], result: p))
                   .Where(pair => EmbeddingIndexScope.Indexes(pair.request.Store, exclusions))
                   .Select(pair => (pair.request.Store, pair.request.ItemId, pair.request.GenerationId, pair.request.Language,
                                    Embedding: pair.result.Embedding, ContentHash: pair.request.ContentHash,
                                    CreatedAt: batchCreatedAt));
            // Materialized, so the exclusion checks run once here and not each time the result is
            // enumerated.
            return description.ToList();
        }

        /// <summary>
        /// One stored cluster: the embedding that opened it, plus every language that joined it.
        /// </summary>
        private sealed class LanguageCluster
        {
            public float[] RepresentativeEmbedding { get; set; }
            public List<string> Languages { get; set; }
        }

        /// <summary>
        /// A greedy single pass: each embedding joins the most similar existing cluster if it
        /// reaches the threshold, otherwise it opens a new one. The representative stays the first
        /// member's embedding and is never averaged, so the input order affects the result.
        /// </summary>
        private static List<LanguageCluster> ClusterEmbeddingsBySimilarity(IList<(Guid ItemId, string Language, float[] Embedding)> embeddings, float similarityThreshold)
        {
            var result = new List<LanguageCluster>();

            foreach (var e in embeddings)
            {
                var lang = e.Language;
                var emb = e.Embedding;

                LanguageCluster bestCluster = null;
                float bestSimilarity = -1.0f;

                foreach (var cluster in result)
                {
                    var similarity = CosineSimilarity(cluster.RepresentativeEmbedding, emb);
                    if (similarity > bestSimilarity)
                    {
                        bestSimilarity = similarity;
                        bestCluster = cluster;
                    }
                }

                // With threshold 0.92, if en opens a cluster, de at 0.95 joins it and fr at 0.90
                // opens its own. On equal similarity the earlier cluster is kept, because the
                // comparison is strict.
                if (bestCluster != null && bestSimilarity >= similarityThreshold)
                {
                    // Add to existing cluster
                    bestCluster.Languages.Add(lang);
                }
                else
                {
                    // Create new cluster
                    result.Add(new LanguageCluster
                    {
                        RepresentativeEmbedding = emb,
                        Languages = new List<string> { lang }
                    });
                }
            }

            return result;
        }

        private static float CosineSimilarity(float[] a, float[] b)
        {
            // Null, empty or differently sized vectors score -1, which stays below any threshold
            // above -1, so such an embedding opens its own cluster.
            if (a == null || b == null || a.Length == 0 || b.Length == 0 || a.Length != b.Length)
                return -1.0f;

            // Sums are kept in double. For example, a = [1,0] and b = [1,1] give 1 / (1 × √2) ≈
            // 0.707.
            double dotProduct = 0, magnitudeA = 0, magnitudeB = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dotProduct += a[i] * b[i];
                magnitudeA += a[i] * a[i];
                magnitudeB += b[i] * b[i];
            }

            var magnitude = Math.Sqrt(magnitudeA) * Math.Sqrt(magnitudeB);
            // A zero-length vector also scores -1, avoiding a division by zero.
            return magnitude == 0 ? -1.0f : (float)(dotProduct / magnitude);
        }

        private void ResetImportStatusAfterDelay()
        {
            var task = Task.Delay(TimeSpan.FromMinutes(2));
            task.ContinueWith(_ =>
            {
                lock (_importLock)
                {
                    // The reset happens only if no import is running two minutes later, so a new
                    // run's status is left alone.
                    if (!_isImporting)
                    {
                        _importStatus = "Ready";
                        _importStartedAt = null;
                        _importSuccessCount = 0;
                        _importErrorCount = 0;
                        _recentImportErrors = new List<string>();
                    }
                }
            });
        }

		private decimal GetBatchInputTokenPrice()
		{
			try
			{
				var embeddingModelConfig = _ixrovikSettings.GetEmbeddingsModelConfig();
				// Uses the batch price, then the normal price, then 0.13 per million tokens.
				return embeddingModelConfig?.BatchInputCostPerMillionTokens ??
                       embeddingModelConfig?.InputCostPerMillionTokens ??
                       0.13m;
			}
			catch
			{
				// Any settings error also falls back to 0.13.
				return 0.13m;
			}
		}

		private decimal GetNormalInputTokenPrice()
		{
			try
			{
				var embeddingModelConfig = _ixrovikSettings.GetEmbeddingsModelConfig();
				// Uses the normal price, or 0.13 when none is configured or reading the settings
				// throws.
				return embeddingModelConfig?.InputCostPerMillionTokens ?? 0.13m;
			}
			catch
			{
				return 0.13m;
			}
		}

		private void LogError(string message, Exception ex)
		{
			try
			{
				// A failure in logging is swallowed, so error paths never throw again from here.
				_traceLog.Error<EmbeddingIndexBuilder>(message, ex);
			}
			catch { }
		}
	}
}
