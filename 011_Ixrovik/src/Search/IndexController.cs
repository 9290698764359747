/*
 * Exposes HTTP actions that administer an embedding search index and serve interactive search and
 * image-search-term generation. Every administrative action first calls
 * EnsureAiAdministratorAccess, which requires an administrator and the "ai" feature. It then
 * forwards to the index builder, index manager, repository or real-time indexer, and most of these
 * actions turn exceptions into a 500 that carries the exception message. Search and
 * GetImageSearchTerms need only an authorized user with the feature. They open a per-request read
 * operation from the injected factory, check store and locale with RequireReadScope, and turn
 * ArgumentException into a 400. Search hits are kept only for the requested store and locale and
 * are projected by ProjectSearchResult, which adds icon, write permission and, for media items,
 * file, preview and audit details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using Newtonsoft.Json;
using Ixrovik.Ai.Functions;
using Ixrovik.AiSearch;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Media;
using Ixrovik.Models;
using Ixrovik.Operations;
using Ixrovik.Utils;

namespace Ixrovik.Search
{
    /// <summary>
    /// Disabling ASP.NET session state means these actions take no session lock, so a long rebuild
    /// or search call does not block other requests from the same session.
    /// </summary>
    [SessionState(SessionStateBehavior.Disabled)]
    public class IndexController : BaseController
    {

        private readonly IEmbeddingIndexManager _embeddingIndexManager;
        private readonly IEmbeddingSearchService _embeddingSearchService;
        readonly EmbeddingIndexBuilder _indexBuilder;
        readonly RealTimeEmbeddingIndexer _realTimeEmbeddingIndexer;
        readonly IEmbeddingRepository _embeddingRepository;
        readonly ITraceLog _traceLog;
        /// <summary>
        /// May be null when the shorter constructor is used. Search and GetImageSearchTerms then
        /// throw InvalidOperationException, which those actions report as a 500.
        /// </summary>
        readonly IEditorContentReadOperationFactory _readOperations;
        /// <summary>
        /// Chains to the full constructor with null for componentsProviderFactory and
        /// readOperations, so a controller built this way cannot serve interactive search.
        /// </summary>
        public IndexController(
            ISearchService searchService,
            IEmbeddingIndexManager embeddingIndexManager,
            IEmbeddingSearchService embeddingSearchService,
            EmbeddingIndexBuilder indexBuilder,
            RealTimeEmbeddingIndexer realTimeEmbeddingIndexer,
            IEmbeddingRepository embeddingRepository,
            ITraceLog traceLog)
            : this(searchService, embeddingIndexManager, embeddingSearchService, indexBuilder, realTimeEmbeddingIndexer, embeddingRepository, traceLog, null, null)
        {
        }

        public IndexController(
            ISearchService searchService,
            IEmbeddingIndexManager embeddingIndexManager,
            IEmbeddingSearchService embeddingSearchService,
            EmbeddingIndexBuilder indexBuilder,
            RealTimeEmbeddingIndexer realTimeEmbeddingIndexer,
            IEmbeddingRepository embeddingRepository,
            ITraceLog traceLog,
            ComponentsProviderFactory componentsProviderFactory,
            IEditorContentReadOperationFactory readOperations = null)
        {
            // Stored as given, with no null check; the null case is handled where the factory is
            // opened.
            _readOperations = readOperations;
            _embeddingIndexManager = embeddingIndexManager;
            _embeddingSearchService = embeddingSearchService;
            _indexBuilder = indexBuilder;
            _realTimeEmbeddingIndexer = realTimeEmbeddingIndexer;
            _embeddingRepository = embeddingRepository;
            _traceLog = traceLog;
        }

        /// <summary>
        /// Returns null when the caller may proceed; otherwise it returns the response to send back
        /// unchanged. The administrator check runs first, so a non-administrator gets 401 even when
        /// the "ai" feature is off, and only an administrator sees the 403 with the feature
        /// message.
        /// </summary>
        private ActionResult EnsureAiAdministratorAccess()
        {
            if (!EnsureAdministrator())
            {
                return new HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }
            if (!IsFeatureEnabled("ai", out var featureMessage))
            {
                return ErrorResult(HttpStatusCode.Forbidden, featureMessage);
            }
            return null;
        }

        /// <summary>
        /// Same contract as EnsureAiAdministratorAccess, except that any authorized user passes,
        /// not only administrators. Used by the search endpoints.
        /// </summary>
        private ActionResult EnsureAiFeatureAccess()
        {
            if (!IsAuthorized())
            {
                return new HttpUnauthorizedResult();
            }
            if (!IsFeatureEnabled("ai", out var featureMessage))
            {
                return ErrorResult(HttpStatusCode.Forbidden, featureMessage);
            }
            return null;
        }

        /// <summary>
        /// Gathers five status views into one response. If any of the five calls throws, the whole
        /// response falls back to an IndexStatus holding only the error message, still returned as
        /// JSON rather than as an HTTP error.
        /// </summary>
        public async Task<ActionResult> CombinedStatus()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }

            try
            {
                // The index status and the queue status are awaited; the import, centroids and
                // collection statuses are read synchronously from the builder.
                var status = await _embeddingIndexManager.GetIndexStatusAsync();
                var importStatus = _indexBuilder.GetImportStatus();
                var centroidsStatus = _indexBuilder.GetCentroidsStatus();
                var collectionStatus = _indexBuilder.GetCollectionStatus();
                var queueStatus = await _indexBuilder.GetQueueProcessorStatusAsync();

                return JsonResult(new IndexStatusResponse
                {
                    IndexStatus = status,
                    ImportStatus = importStatus,
                    CentroidsStatus = centroidsStatus,
                    CollectionStatus = collectionStatus,
                    QueueStatus = queueStatus
                });
            }
            catch (Exception ex)
            {
                // Reports zero indexed items and no rebuild because the real values are unknown
                // after the failure. The other four status properties of the response stay null.
                var errorStatus = new IndexStatus
                {
                    NumberOfIndexedItems = 0,
                    Rebuilding = false,
                    Messages = new List<StatusMessage>
                    {
                        new StatusMessage { Severity = "error", Message = ex.Message }
                    }
                };
                return JsonResult(new IndexStatusResponse
                {
                    IndexStatus = errorStatus
                });
            }
        }

        /// <summary>
        /// Returns only the queue processor status, the same value CombinedStatus puts in
        /// QueueStatus.
        /// </summary>
        public async Task<ActionResult> QueueStatus()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            var status = await _indexBuilder.GetQueueProcessorStatusAsync();
            return JsonResult(status);
        }

        public async Task<ActionResult> StagingStats()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            var stats = await _indexBuilder.GetCurrentStagingStatsAsync();
            return JsonResult(stats);
        }

        /// <summary>
        /// Synchronous: the builder's provider info is returned as JSON with no await.
        /// </summary>
        public ActionResult ProviderInfo()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            var info = _indexBuilder.GetProviderInfo();
            return JsonResult(info);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> RetryFailedRequests(string rebuildId = null, int limit = 0)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                var retried = await _indexBuilder.RetryFailedRequestsAsync(rebuildId, limit);
                return JsonResult(new RetryFailedRequestsResponse { Retried = retried });
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> StopGeneration()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                await _indexBuilder.StopGenerationAsync();
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> CancelCollection()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                await _indexBuilder.CancelCollectionAsync();
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> GenerateEmbeddings(string mode = "auto")
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                // Matching is case-insensitive, and null or any unrecognised value falls back to
                // Auto. For example "BATCH" gives Batch, while "bulk" or a missing value gives
                // Auto.
                var generationMode = mode?.ToLowerInvariant() switch
                {
                    "batch" => GenerationMode.Batch,
                    "direct" => GenerationMode.Direct,
                    _ => GenerationMode.Auto
                };
                await _indexBuilder.GenerateEmbeddingsAsync(generationMode);
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> Rebuild(bool forceRegenerate = false)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                var result = await _indexBuilder.CollectAndStageAsync(forceRegenerate);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public ActionResult Cleanup()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            _embeddingIndexManager.CleanupBatches();
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> ProcessCompletedBatches()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                // Passes a fixed 0.92 as the builder's argument; clients cannot change it through
                // this endpoint.
                await _indexBuilder.ProcessCompletedBatchesAsync(0.92f);
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Lists all embedding generations with their state
        /// </summary>
        public async Task<ActionResult> Generations()
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                // Issues two repository queries per generation, one after the other, so the cost
                // grows with the number of generations.
                var generations = await _embeddingRepository.GetGenerationsAsync();
                var result = new List<EmbeddingGenerationDto>();

                foreach (var gen in generations)
                {
                    var stats = await _embeddingRepository.GetGenerationQueueStatsAsync(gen.GenerationId);
                    var indexedCount = await _embeddingRepository.GetIndexedItemCountAsync(gen.GenerationId);
                    // Failed requests count as outstanding together with pending and processing
                    // ones, so a generation with failures cannot be activated until they are
                    // retried or cleared.
                    var pendingActive = (stats?.PendingRequests ?? 0) +
                                       (stats?.ProcessingRequests ?? 0) +
                                       (stats?.FailedRequests ?? 0);

                    // CanActivate needs three things: the status is not "active"
                    // (case-insensitive), nothing is outstanding, and at least one item is
                    // indexed. For example, 0 pending, 0 processing, 2 failed and 500 indexed
                    // gives pendingActive 2 and CanActivate false. Missing stats count as zeros.
                    result.Add(new EmbeddingGenerationDto
                    {
                        GenerationId = gen.GenerationId,
                        Status = gen.Status,
                        ModelName = gen.ModelName,
                        Dimensions = gen.Dimensions,
                        SupportsImages = gen.SupportsImages,
                        IndexedItemCount = indexedCount,
                        PendingRequests = stats?.PendingRequests ?? 0,
                        ProcessingRequests = stats?.ProcessingRequests ?? 0,
                        FailedRequests = stats?.FailedRequests ?? 0,
                        CanActivate = !string.Equals(gen.Status, "active", StringComparison.OrdinalIgnoreCase)
                                      && pendingActive == 0
                                      && indexedCount > 0,
                        CreatedUtc = gen.CreatedUtc,
                        ActivatedUtc = gen.ActivatedUtc
                    });
                }

                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Shared request body for ActivateGeneration and DeleteGeneration. The id is nullable so
        /// that an omitted value can be told apart from zero.
        /// </summary>
        public class GenerationRequestDto
        {
            public int? GenerationId { get; set; }
        }

        /// <summary>
        /// Activates a generation.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> ActivateGeneration([System.Web.Http.FromBody] GenerationRequestDto request)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                // A null request or a missing id is passed on as null rather than rejected here,
                // unlike DeleteGeneration, so the builder decides what a null generation id means.
                var result = await _indexBuilder.ActivateGenerationAsync(request?.GenerationId);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Deletes a generation.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> DeleteGeneration([System.Web.Http.FromBody] GenerationRequestDto request)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            // Deletion needs an explicit id; both a missing body and a missing id give 400 before
            // the builder is touched.
            if (request?.GenerationId == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "generationId is required");
            }
            try
            {
                var result = await _indexBuilder.DeleteGenerationAsync(request.GenerationId.Value);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> PopulateCentroids(int k = 1024)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
            {
                return accessResult;
            }
            try
            {
                await _indexBuilder.PopulateCentroidsAsync(k);
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Request body for both FlushRealtime and RemoveItemEmbedding. ValidMutation must accept
        /// it before either action runs.
        /// </summary>
        public class FlushRealtimeRequestDto
        {
            public string Store { get; set; }
            public Guid ItemId { get; set; }
        }

        /// <summary>
        /// Echoes the store and item that were acted on. Success is only ever set to true, because
        /// failures return a status code instead of this DTO.
        /// </summary>
        public class ItemEmbeddingMutationResponseDto
        {
            public string Store { get; set; }
            public bool Success { get; set; }
            public Guid ItemId { get; set; }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> FlushRealtime([System.Web.Http.FromBody] FlushRealtimeRequestDto request)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
                return accessResult;
            // Validation runs after the access check, so unauthorised callers get 401/403 and
            // never a 400 that reveals anything about the store.
            if (!ValidMutation(request))
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "An explicit registered store and itemId are required");
            try
            {
                // The response echoes the request values instead of anything returned by
                // FlushItemAsync.
                await _realTimeEmbeddingIndexer.FlushItemAsync(request.Store, request.ItemId);
                return JsonResult(new ItemEmbeddingMutationResponseDto
                {
                    Success = true,
                    Store = request.Store,
                    ItemId = request.ItemId
                });
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> RemoveItemEmbedding([System.Web.Http.FromBody] FlushRealtimeRequestDto request)
        {
            var accessResult = EnsureAiAdministratorAccess();
            if (accessResult != null)
                return accessResult;
            if (!ValidMutation(request))
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "An explicit registered store and itemId are required");
            try
            {
                // Removal goes through the embedding search service, not the real-time indexer
                // used by FlushRealtime.
                await _embeddingSearchService.RemoveItemAsync(request.Store, request.ItemId);
                return JsonResult(new ItemEmbeddingMutationResponseDto
                {
                    Success = true,
                    Store = request.Store,
                    ItemId = request.ItemId
                });
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Accepts a request only when all of these hold. The body must be present and ItemId
        /// non-empty. Store must not be blank, must be at most 450 characters, and must have no
        /// leading or trailing whitespace and no NUL character. ContractBrowseTree must also know
        /// the store. For example, " web" fails the Trim comparison, even though trimming would
        /// make it a valid name.
        /// </summary>
        private bool ValidMutation(FlushRealtimeRequestDto request) =>
            request != null && request.ItemId != Guid.Empty && !string.IsNullOrWhiteSpace(request.Store)
            && request.Store.Length <= 450 && request.Store == request.Store.Trim()
            && request.Store.IndexOf('\0') < 0 && Operations.ContractBrowseTree.KnowsStore(request.Store);

        #region Search Handlers

        /// <summary>
        /// Request body for Search. Store and Locale are required in practice, because
        /// RequireReadScope rejects them otherwise and hits are later filtered by exact,
        /// case-sensitive equality with them.
        /// </summary>
        public class SearchRequestDto
        {
            public string Store { get; set; }
            public string Locale { get; set; }
            public ItemDescriptor ContextItem { get; set; }
            public string Query { get; set; }
            public string Index { get; set; }
            public int MaxResults { get; set; }
            public string[] RootItemIds { get; set; }
            public bool SkipValidation { get; set; }
            public bool NameOnly { get; set; }
        }

        /// <summary>
        /// Result row built by ProjectSearchResult. Extension, MimeType and the Created/Updated
        /// fields are filled only for media items, and ThumbUrl, PreviewUrl and Description only
        /// for image media.
        /// </summary>
        public class SearchResultItemDto
        {
            public string Database { get; set; }
            /// <summary>
            /// Copied from the descriptor as is, even when a version of 0 was used to look up the
            /// icon and media.
            /// </summary>
            public int Version { get; set; }
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public Guid Id { get; set; }
            public string TemplateId { get; set; }
            public string TemplateName { get; set; }
            public string ThumbUrl { get; set; }
            public string PreviewUrl { get; set; }
            public string Extension { get; set; }
            public string MimeType { get; set; }
            public string Icon { get; set; }
            public string Language { get; set; }
            public bool HasLayout { get; set; }
            public string Path { get; set; }
            public bool CanWrite { get; set; }
            // Metadata fields
            public string Description { get; set; }
            public string Created { get; set; }
            public string CreatedBy { get; set; }
            public string Updated { get; set; }
            public string UpdatedBy { get; set; }
        }

        /// <summary>
        /// Search Items
        /// </summary>
        /// <param name="searchRequest">Search parameters</param>
        /// <returns>List of found items</returns>
        [System.Web.Mvc.HttpPost]
        public async Task<ActionResult> Search([System.Web.Http.FromBody] SearchRequestDto searchRequest)
        {
            // The access check sits inside the try, so an exception it throws is also mapped to a
            // status code instead of escaping.
            try
            {
                var featureResult = EnsureAiFeatureAccess();
                if (featureResult != null)
                {
                    return featureResult;
                }
                if (searchRequest == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Missing search request");
                }
                // Uses the instance factory; when it is null, ExecuteSearchAsync throws
                // InvalidOperationException, which the general catch turns into a 500.
                var list = await ExecuteSearchAsync(_readOperations, searchRequest);
                return JsonResult(list);
            }
            catch (ArgumentException ex)
            {
                // RequireReadScope reports a missing or unknown store or locale as
                // ArgumentException, which becomes 400 here.
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Internal and static so it can run with any read-operation factory. It opens one
        /// operation, validates scope, runs the search and projects the hits before that operation
        /// is disposed.
        /// </summary>
        internal static async Task<List<SearchResultItemDto>> ExecuteSearchAsync(
            IEditorContentReadOperationFactory operations,
            SearchRequestDto request)
        {
            if (operations == null)
                throw new InvalidOperationException("Interactive search requires an owned request read operation.");
            // The operation is opened with a default cancellation token and disposed
            // asynchronously when the method returns.
            await using var operation = await operations.OpenAsync(default);
            RequireReadScope(operation, request.Store, request.Locale);
            var hits = await operation.Search.SearchAsync(
                request.ContextItem,
                request.Index,
                request.Query,
                request.RootItemIds,
                request.MaxResults,
                request.SkipValidation,
                request.NameOnly,
                request.Store,
                request.Locale);
            // Hits are kept only when store and language equal the request exactly under ordinal
            // comparison; "en" and "EN" do not match. Null hits and hits that ReadItem cannot
            // resolve are dropped. ToList runs the whole pipeline before the operation is
            // disposed, and a lazily returned sequence would read from it after disposal.
            return hits
                .Where(descriptor => descriptor != null && string.Equals(descriptor.Database, request.Store, StringComparison.Ordinal)
                    && string.Equals(descriptor.Language, request.Locale, StringComparison.Ordinal))
                .Select(descriptor => EditorContentReadRequests.ReadItem(operation, descriptor))
                .Where(item => item != null)
                .Select(item => ProjectSearchResult(operation.Components, item, exactCoordinate: true, reads: operation.SearchReads))
                .ToList();
        }

        #endregion

        #region Image Search Terms

        /// <summary>
        /// Generates search terms for reverse image search using the item content
        /// </summary>
        /// <param name="itemId">Item ID</param>
        /// <returns>Generated search terms</returns>
        [System.Web.Mvc.HttpGet]
        public async Task<ActionResult> GetImageSearchTerms(Guid itemId, string store, Guid? pageId = null, string language = null)
        {
            // Builds a text description of the item and, optionally, its page, then asks the
            // search service for image search terms. ArgumentException becomes 400, and any other
            // exception is logged with the item id and becomes 500.
            try
            {
                var featureResult = EnsureAiFeatureAccess();
                if (featureResult != null)
                {
                    return featureResult;
                }
                await using var operation = await OpenContentReadOperationAsync();
                RequireReadScope(operation, store, language);
                var languageName = language;
                // Version 0 is passed in the descriptor, and the read covers the requested store
                // and language.
                var item = EditorContentReadRequests.ReadItem(operation, new ItemDescriptor(itemId, languageName, 0) { Database = store });
                // The page is read only when pageId is supplied and not Guid.Empty.
                var page = pageId.HasValue && pageId.Value != Guid.Empty
                    ? EditorContentReadRequests.ReadItem(operation, new ItemDescriptor(pageId.Value, languageName, 0) { Database = store })
                    : null;
                // Requires the read result to match the requested store and language exactly and
                // requires read permission on that item. A null permission answer from MayReadPair
                // counts as denied.
                bool Authorized(ContentItemDescriptor candidate)
                {
                    return candidate != null && string.Equals(candidate.StoreId, store, StringComparison.Ordinal) && string.Equals(candidate.LanguageName, languageName, StringComparison.Ordinal) && ContractAccess.MayReadPair(candidate.StoreId, candidate.Id, candidate.LanguageName).GetValueOrDefault();
                }
                // An item the caller may not read is treated as absent, so it is reported like a
                // missing item and contributes no text.
                if (!Authorized(item))
                {
                    item = null;
                }
                if (!Authorized(page))
                {
                    page = null;
                }
                // Answers 404 only when neither target is both found and readable; one readable
                // target is enough to continue.
                if (item == null && page == null)
                {
                    return new HttpNotFoundResult("Item not found");
                }

                // The page name is preferred over the item name when both are readable.
                var itemName = page?.Name ?? item?.Name;
                var parts = new List<string>();

                // The page description comes first in the combined text, then the item's.
                if (page != null)
                {
                    parts.Add(ItemTextDescriber.Describe(
                        page,
                        true,
                        operation.Components,
                        operation.Schemas,
                        _traceLog,
                        true,
                        operation.SearchReads));
                }
                if (item != null)
                {
                    // Include only when different id
                    if (page == null || item.Id != page.Id)
                    {
                        parts.Add(ItemTextDescriber.Describe(
                            item,
                            true,
                            operation.Components,
                            operation.Schemas,
                            _traceLog,
                            true,
                            operation.SearchReads));
                    }
                }

                // Blank descriptions are skipped and the rest are joined with a blank line. If
                // every description is blank, an empty string is sent.
                var contentText = string.Join("\n\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

                // Generate search terms
                var searchTerms = await operation.Search.GenerateImageSearchTermsAsync(contentText, itemName);

                return JsonResult(new ImageSearchTermsResponse { SearchTerms = searchTerms });
            }
            catch (ArgumentException ex)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, ex.Message);
            }
            catch (Exception ex)
            {
                _traceLog.Error<IndexController>($"Error generating image search terms for {itemId}", ex);
                return new HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// The JsonProperty attribute fixes the output key as "searchTerms", whatever the property
        /// name's casing.
        /// </summary>
        public class ImageSearchTermsResponse
        {
            [Newtonsoft.Json.JsonProperty("searchTerms")]
            public string SearchTerms { get; set; }
        }

        /// <summary>
        /// Throws InvalidOperationException, which callers map to 500, when the controller was
        /// built without a read-operation factory.
        /// </summary>
        private Task<EditorContentReadOperation> OpenContentReadOperationAsync() =>
            (_readOperations ?? throw new InvalidOperationException("Interactive search requires an owned request read operation.")).OpenAsync(default);

        /// <summary>
        /// Called before any read or search. The store is checked first by
        /// EmbeddingRepository.ValidateStore; then the locale must pass
        /// ContentMediaPreview.ValidLocale and the store must be registered in the operation.
        /// Failing either of the last two throws ArgumentException, which both callers turn into
        /// 400.
        /// </summary>
        internal static void RequireReadScope(EditorContentReadOperation operation, string store, string locale)
        {
            EmbeddingRepository.ValidateStore(store);
            if (!ContentMediaPreview.ValidLocale(locale) || operation.FindRegistration(store) == null)
                throw new ArgumentException("An explicit authorized store and locale are required.");
        }

        /// <summary>
        /// Converts the nullable permission answer to a plain bool; both null and false mean the
        /// item may not be read.
        /// </summary>
        private static bool MayReadPair(ContentItemDescriptor item)
        {
            return item != null && ContractAccess.MayReadPair(item.StoreId, item.Id, item.LanguageName) == true;
        }

        /// <summary>
        /// Maps one content descriptor to a result row. It reads presentation, media and audit
        /// details through reads, or through SearchStoreReads.Registry when no reads are given.
        /// </summary>
        internal static SearchResultItemDto ProjectSearchResult(ComponentsProviderFactory componentsProviderFactory, ContentItemDescriptor x, bool exactCoordinate = false, SearchStoreReads reads = null)
        {
            var queryReads = reads ?? SearchStoreReads.Registry;
            // The stored version is used only for exact-coordinate projections with a positive
            // version; otherwise 0 is passed to every read below. For example, Version 3 with
            // exactCoordinate gives 3, and Version 3 without it gives 0.
            var requestedVersion = exactCoordinate && x.Version > 0 ? x.Version : 0;
            // For exact-coordinate projections, a row with a blank store or a negative version
            // gets no icon instead of a lookup; a non-exact projection always resolves the icon.
            var primaryIcon = exactCoordinate && !IsExactSearchRow(x)
                ? null
                : Helper.ResolveItemIconUrl(queryReads.PresentationAt(x.StoreId, x.Id, x.LanguageName, requestedVersion)?.Icon);

            // TemplateId takes TypeKey when present, otherwise the template Guid in "D" format.
            // CanWrite treats a null edit-permission answer as false.
            var result = new SearchResultItemDto
            {
                Database = x.StoreId,
                Version = x.Version,
                Name = x.Name,
                DisplayName = x.DisplayName,
                Id = x.Id,
                TemplateId = x.TypeKey ?? x.TemplateId.ToString("D"),
                TemplateName = x.TemplateName,
                ThumbUrl = null,
                Icon = primaryIcon,
                Language = x.LanguageName,
                Path = x.Path,
                HasLayout = ItemStubProjectionSupport.HasLayoutOnHost(componentsProviderFactory, x, x.LanguageName, exactCoordinate: exactCoordinate),
                CanWrite = ContractAccess.MayEdit(x.StoreId, x.Id, x.LanguageName, x.Version).GetValueOrDefault()
            };
            // Set media metadata if this is a media item
            ContentMediaFacts media = null;
            string mediaExtension = null;
            string mediaMimeType = null;
            // The media facts are read once and shared by the image check, the preview description
            // and the extension and MIME fields below. They are read only for media items.
            if (x.IsMediaItem)
            {
                media = queryReads.MediaFactsOf(queryReads.MediaReferenceFor(
                    x.StoreId, x.Id, x.LanguageName, requestedVersion));
                mediaExtension = media?.Extension;
                mediaMimeType = Helper.DecidingMimeTypeOf(media);
            }
            if (x.IsMediaItem)
            {
                // The well-known image test uses TypeKey when present and the template Guid
                // otherwise. Helper.IsImageMedia then weighs that answer together with the MIME
                // type, extension and name.
                var isImage = Helper.IsImageMedia(
                    x.TypeKey != null
                        ? queryReads.IsWellKnown(x.StoreId, x.TypeKey, ContentWellKnownType.Image)
                        : queryReads.IsWellKnown(x.StoreId, x.TemplateId, ContentWellKnownType.Image),
                    mediaMimeType,
                    mediaExtension,
                    x.Name);
                if (isImage)
                {
                    var baseUrl = Helper.GetRequestOrigin();
                    // No media reference is looked up when the caller may not read the item, so
                    // both preview addresses are requested with a null reference.
                    var mediaReference = MayReadPair(x) ? queryReads.MediaReferenceFor(x.StoreId, x.Id, x.LanguageName, requestedVersion) : null;
                    // The thumbnail is requested at 96 by 96 and the preview at 1024 by 1024, with
                    // the same remaining options and the request origin as base address.
                    result.ThumbUrl = queryReads.PreviewAddressOf(mediaReference,
                        new ContentMediaPreviewOptions(96, 96, null, null, false, null,
                            true, true, baseUrl));
                    result.PreviewUrl = queryReads.PreviewAddressOf(mediaReference,
                        new ContentMediaPreviewOptions(1024, 1024, null, null, false, null,
                            true, true, baseUrl));
                    // Only image media get a Description, and a missing caption gives an empty
                    // string rather than null.
                    result.Description = media?.Caption ?? string.Empty;
                }
            }
            if (x.IsMediaItem)
            {
                result.Extension = Helper.MediaExtensionOf(mediaExtension, x.Name, x.TemplateName);
                // A blank MIME type is sent as null, so clients see either a usable value or none.
                result.MimeType = string.IsNullOrWhiteSpace(mediaMimeType) ? null : mediaMimeType;
                // The audit fields come from statistics at the same version as the other reads.
                // Any missing value becomes an empty string, so media rows never carry null audit
                // fields.
                var created = queryReads.DescribeAt(x.StoreId, x.Id, x.LanguageName, requestedVersion)?.Statistics;
                result.Created = Helper.StatisticInstant(created?.Created) ?? string.Empty;
                result.CreatedBy = created?.CreatedBy ?? string.Empty;
                result.Updated = Helper.StatisticInstant(created?.Updated) ?? string.Empty;
                result.UpdatedBy = created?.UpdatedBy ?? string.Empty;
            }
            return result;
        }

        /// <summary>
        /// A row counts as exact when it has a non-blank store and a non-negative version; version
        /// 0 qualifies.
        /// </summary>
        private static bool IsExactSearchRow(ContentItemDescriptor item)
        {
            return item != null && !string.IsNullOrWhiteSpace(item.StoreId) && item.Version >= 0;
        }

        #endregion
    }
}
