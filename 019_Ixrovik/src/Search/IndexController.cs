/*
 * Exposes HTTP endpoints for administering an embedding-based search index and for running
 * searches against it. Every public action first calls one of two guard helpers: administrative
 * actions need an administrator with the "ai" feature enabled, while Query and Search need only
 * the feature. A null guard result means the action may proceed. Status reads and most operations
 * go to EmbeddingIndexBuilder. Index status and batch cleanup go to IEmbeddingIndexManager, raw
 * vector queries go to IEmbeddingSearchService, and text searches go to ISearchService, whose
 * Items are mapped to DTOs. The response shapes for index status and batches are declared at the
 * end.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.AiSearch;
using Ixrovik.AiSearch.Providers;
using Ixrovik.Models;
using Ixrovik.Operations;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using AiQueueProcessorStatus = Ixrovik.AiSearch.QueueProcessorStatus;

namespace Ixrovik.Search
{
    /// <summary>
    /// With session state disabled, ASP.NET takes no session lock, so long-running actions do not
    /// block other requests from the same session.
    /// </summary>
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public class IndexController : BaseController
    {
        private readonly ISearchService _searchService;
        private readonly IEmbeddingIndexManager _embeddingIndexManager;
        private readonly IEmbeddingSearchService _embeddingSearchService;
        /// <summary>
        /// The builder backs import, centroid, collection and queue status, and every mutating
        /// action except Cleanup, which goes to the index manager.
        /// </summary>
        private readonly EmbeddingIndexBuilder _indexBuilder;

        public IndexController(
            ISearchService searchService,
            IEmbeddingIndexManager embeddingIndexManager,
            IEmbeddingSearchService embeddingSearchService,
            EmbeddingIndexBuilder indexBuilder)
        {
            _searchService = searchService;
            _embeddingIndexManager = embeddingIndexManager;
            _embeddingSearchService = embeddingSearchService;
            _indexBuilder = indexBuilder;
        }

        /// <summary>
        /// Checks if the current user has admin access AND AI features are enabled.
        /// Returns an error result if either condition fails, null if all checks pass.
        /// </summary>
        private System.Web.Mvc.ActionResult EnsureAiAdministratorAccess()
        {
            // The administrator check runs first, so a non-administrator gets 401 even when the AI
            // feature is also disabled, and never sees the 403 message.
            if (!EnsureAdministrator())
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.Unauthorized, "Administrator access required");
            }

            // IsFeatureEnabled supplies the message that becomes the body of the 403 result.
            if (!IsFeatureEnabled("ai", out var error))
            {
                return ErrorResult(HttpStatusCode.Forbidden, error);
            }

            // Callers test for null and return any non-null result immediately, so a new action
            // must follow the same two-line pattern to stay protected.
            return null;
        }

        /// <summary>
        /// Checks if the user has access to AI features (no admin required).
        /// For search, query, and config endpoints that non-admins may need.
        /// Returns an error result if AI features are disabled, null if all checks pass.
        /// </summary>
        private System.Web.Mvc.ActionResult EnsureAiFeatureAccess()
        {
            // There is no administrator check here, so any caller who passes the feature check can
            // reach Query and Search.
            if (!IsFeatureEnabled("ai", out var error))
            {
                return ErrorResult(HttpStatusCode.Forbidden, error);
            }

            return null;
        }

        public async Task<System.Web.Mvc.ActionResult> CombinedStatus()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // The five reads run one after another. An exception in any of them jumps to the
                // catch block and discards the statuses already read.
                var indexStatus = await _embeddingIndexManager.GetIndexStatusAsync();
                var importStatus = _indexBuilder.GetImportStatus();
                var centroidsStatus = _indexBuilder.GetCentroidsStatus();
                var collectionStatus = _indexBuilder.GetCollectionStatus();
                var queueStatus = await _indexBuilder.GetQueueProcessorStatusAsync();

                return JsonResult(new IndexStatusResponse
                {
                    IndexStatus = indexStatus,
                    ImportStatus = importStatus,
                    CentroidsStatus = centroidsStatus,
                    CollectionStatus = collectionStatus,
                    QueueStatus = queueStatus
                });
            }
            catch (Exception ex)
            {
                // Return partial status if something fails
                var errorStatus = new IndexStatus
                {
                    NumberOfIndexedItems = 0,
                    Rebuilding = false,
                    Messages = new List<StatusMessage> { new StatusMessage { Severity = "error", Message = ex.Message } }
                };

                // The error path still returns a normal JSON result. Only IndexStatus is filled,
                // with zero items, not rebuilding, and one "error" message holding the exception
                // text. The import, centroid, collection and queue statuses stay null, so clients
                // must handle those properties being absent.
                return JsonResult(new IndexStatusResponse
                {
                    IndexStatus = errorStatus
                });
            }
        }

        /// <summary>
        /// Unlike CombinedStatus, this action has no try block, so an exception from the manager
        /// propagates out of the action instead of becoming a JSON error status.
        /// </summary>
        public async Task<System.Web.Mvc.ActionResult> Status()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            IndexStatus indexStatus = await _embeddingIndexManager.GetIndexStatusAsync();
            return JsonResult(indexStatus);
        }

        /// <summary>
        /// This is a synchronous read from the builder. CentroidsStatus and ProviderInfo below
        /// follow the same pattern.
        /// </summary>
        public System.Web.Mvc.ActionResult ImportStatus()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            var importStatus = _indexBuilder.GetImportStatus();
            return JsonResult(importStatus);
        }

        public System.Web.Mvc.ActionResult CentroidsStatus()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            var status = _indexBuilder.GetCentroidsStatus();
            return JsonResult(status);
        }

        public async Task<System.Web.Mvc.ActionResult> QueueStatus()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            var status = await _indexBuilder.GetQueueProcessorStatusAsync();
            return JsonResult(status);
        }

        public async Task<System.Web.Mvc.ActionResult> StagingStats()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            var stats = await _indexBuilder.GetCurrentStagingStatsAsync();
            return JsonResult(stats);
        }

        public System.Web.Mvc.ActionResult ProviderInfo()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            var info = _indexBuilder.GetProviderInfo();
            return JsonResult(info);
        }

        /// <summary>
        /// rebuildId and limit are forwarded unchanged. The defaults (null and 0) are passed
        /// through as-is, and how the builder reads them is decided there. The number the builder
        /// returns is wrapped as Retried.
        /// </summary>
        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> RetryFailedRequests(string rebuildId = null, int limit = 0)
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                var retried = await _indexBuilder.RetryFailedRequestsAsync(rebuildId, limit);
                return JsonResult(new RetryFailedRequestsResponse { Retried = retried });
            }
            catch (Exception ex)
            {
                // Every guarded POST below uses this pattern: any exception becomes a 500 whose
                // status description is the exception message.
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> StopGeneration()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // A 200 with an empty body is returned once the builder call completes.
                // CancelCollection below does the same.
                await _indexBuilder.StopGenerationAsync();
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> CancelCollection()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                await _indexBuilder.CancelCollectionAsync();
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> GenerateEmbeddings(string mode = "auto")
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // The mode is matched case-insensitively. "BATCH" gives Batch and "Direct" gives
                // Direct. A null mode makes the switch see null, and any unknown text such as
                // "fast" falls to the default arm, so both run in Auto mode rather than failing.
                var genMode = mode?.ToLowerInvariant() switch
                {
                    "batch" => GenerationMode.Batch,
                    "direct" => GenerationMode.Direct,
                    _ => GenerationMode.Auto
                };

                await _indexBuilder.GenerateEmbeddingsAsync(genMode);
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Rebuild(bool forceRegenerate = false)
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // The builder's collect-and-stage result is serialized directly, so its shape is
                // the response contract for rebuilds.
                var result = await _indexBuilder.CollectAndStageAsync(forceRegenerate: forceRegenerate);
                return JsonResult(result);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public System.Web.Mvc.ActionResult Cleanup()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            // This runs synchronously on the index manager and is not wrapped in try, so a failure
            // here is not turned into a 500 with a message as in the other POST actions.
            _embeddingIndexManager.CleanupBatches();
            return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> ProcessCompletedBatches()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                await _indexBuilder.ProcessCompletedBatchesAsync();
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> PopulateCentroids(int k = 1024)
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // k defaults to 1024 and is passed to the builder without range checks. A zero or
                // negative value reaches the builder as sent.
                await _indexBuilder.PopulateCentroidsAsync(k);
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> ReassignClusterIds(int batchSize = 2000)
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // batchSize defaults to 2000 and is forwarded unchanged to the cluster
                // reassignment.
                await _indexBuilder.ReassignAllClusterIdsAsync(batchSize);
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        public async Task<System.Web.Mvc.ActionResult> ActiveBatches()
        {
            var denied = EnsureAiAdministratorAccess();
            if (denied != null) return denied;

            try
            {
                // This is a GET-style read, but it carries the same try/500 handling as the
                // mutating actions.
                var batches = await _indexBuilder.GetActiveBatchesAsync();
                return JsonResult(batches);
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// IVF search using pre-computed query vector.
        /// </summary>
        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Query(float[] query, int topK = 20, int alpha = 6, int probe = 8)
        {
            var denied = EnsureAiFeatureAccess();
            if (denied != null) return denied;

            // A missing or empty vector is rejected with 400 before the search service is called.
            // The vector's length is not checked against any dimension here.
            if (query == null || query.Length == 0)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.BadRequest,
                    "Missing query vector");
            }

            // topK, alpha and probe are forwarded as received, with defaults 20, 6 and 8, and are
            // not validated here.
            var results = await _embeddingSearchService.QueryAsync(query, topK: topK, alpha: alpha, probe: probe);
            return JsonResult(results);
        }

        [HttpPost]
        public async Task<System.Web.Mvc.ActionResult> Search([FromBody] SearchRequestDto searchRequest)
        {
            try
            {
                // The guard runs inside the try block, so an exception raised while checking the
                // feature is reported as a 500 rather than escaping.
                var denied = EnsureAiFeatureAccess();
                if (denied != null) return denied;

                // If the request body did not bind and searchRequest is null, this dereference
                // throws and the catch returns a 500.
                var item = Helper.GetItem(searchRequest.ContextItem);

                // SearchService handles empty queries, direct "/path" lookups and the provider
                // chain. MaxResults is raised to at least 1 there.
                var results = await _searchService.SearchAsync(item, searchRequest.Index, searchRequest.Query, searchRequest.RootItemIds, searchRequest.MaxResults, searchRequest.SkipValidation);
                return JsonResult(results.Select(x => GetSearchResultItemDto(x)));
            }
            catch (Exception ex)
            {
                return new System.Web.Mvc.HttpStatusCodeResult(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// This maps a Sitecore Item to the flat result shape. GUIDs are taken from the ID
        /// wrappers, and the path comes from the item's content-tree path.
        /// </summary>
        private SearchResultItemDto GetSearchResultItemDto(Item x)
        {
            var dto = new SearchResultItemDto
            {
                Name = x.Name,
                DisplayName = x.DisplayName,
                Id = x.ID.Guid,
                TemplateId = x.TemplateID.Guid,
                Icon = Helper.GetItemIcon(x),
                Language = x.Language.Name,
                Path = x.Paths.Path,
                HasLayout = Helper.HasLayout(x)
            };

            // Only image media items get thumbnail and preview URLs and a Description read from
            // the "Description" field. For all other items these three properties stay null.
            if (ItemSerializer.IsImageMediaItem(x))
            {
                // The thumbnail is requested at 96×96 and the preview at 400×400.
                dto.ThumbUrl = Helper.GetImageUrl(x, 96, 96);
                dto.PreviewUrl = Helper.GetImageUrl(x, 400, 400);
                dto.Description = x["Description"];
            }

            return dto;
        }

        /// <summary>
        /// This is bound from the POST body. An omitted MaxResults arrives as 0 and an omitted
        /// SkipValidation as false.
        /// </summary>
        public class SearchRequestDto
        {
            public ItemDescriptor ContextItem { get; set; }
            public string Query { get; set; }
            public string Index { get; set; }
            public int MaxResults { get; set; }
            public string[] RootItemIds { get; set; }

            /// <summary>
            /// When true, AiSearchProvider returns its vector hits without running them through the
            /// result validator.
            /// </summary>
            public bool SkipValidation { get; set; }
        }

        /// <summary>
        /// This is the per-item JSON returned by Search. The image-only fields may be null.
        /// </summary>
        public class SearchResultItemDto
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public Guid Id { get; set; }
            public Guid TemplateId { get; set; }
            public string ThumbUrl { get; set; }
            public string PreviewUrl { get; set; }
            public string Icon { get; set; }
            public string Language { get; set; }
            public bool HasLayout { get; set; }
            public string Path { get; set; }
            public string Description { get; set; }
        }
    }

    /// <summary>
    /// This is returned by the index manager, and the CombinedStatus error path also builds one by
    /// hand with a single error message.
    /// </summary>
    public class IndexStatus
    {
        public int NumberOfIndexedItems { get; set; }
        public bool Rebuilding { get; set; }
        public int PendingCount { get; set; }
        public List<EmbeddingBatch> Batches { get; set; }
        public List<LatestEmbeddedItem> LatestEmbeddedItems { get; set; }
        public List<StatusMessage> Messages { get; set; }
    }

    /// <summary>
    /// Created is kept as a string, so it is passed through in whatever format the producer used.
    /// FirstErrors and ErrorCount are separate values, and no relation between them is enforced
    /// here.
    /// </summary>
    public class EmbeddingBatch
    {
        public string Id { get; set; }
        public string Status { get; set; }
        public int NumberOfItems { get; set; }
        public string Created { get; set; }
        public string ErrorMessage { get; set; }
        public IList<string> FirstErrors { get; set; }
        public int ErrorCount { get; set; }
    }

    /// <summary>
    /// This is one entry in IndexStatus.LatestEmbeddedItems, identified by item GUID, with name,
    /// path and a string timestamp.
    /// </summary>
    public class LatestEmbeddedItem
    {
        public Guid ItemId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Created { get; set; }
    }
}
