using Ixrovik.Content.Contracts;
using Ixrovik.Search;
using Ixrovik.Services;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Resolves which Page items are affected by a content item's embedding changes.
    /// 
    /// The "self" page is the nearest ancestor page that owns a usable page layout.
    /// 
    /// Referrer pages come from the link database: the pages whose layout or final layout
    /// fields reference that item. The link database has no language column, so the rows
    /// are filtered to the item's own store.
    /// 
    /// If the reference answer is not complete, pages it does not list may be affected too;
    /// this is written to the trace log.
    /// </summary>
    public class EmbeddingAffectedPagesResolver : IEmbeddingAffectedPagesResolver
    {
        private readonly ITraceLog _traceLog;

        private const int MaxReferrerPages = 50;
        internal const int ReferrerPageSize = 100;

        public EmbeddingAffectedPagesResolver(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<System.Guid>> ResolveAffectedPageIdsAsync(ContentRef item, System.Threading.CancellationToken cancellationToken = default)
        {
            if (item == null)
            {
                return System.Array.Empty<System.Guid>();
            }

            // Stores that carry no page layouts have no affected pages.
            if (Operations.ContractBrowseTree.CarriesNoPageLayouts(item.StoreId))
            {
                return System.Array.Empty<System.Guid>();
            }

            var result = new System.Collections.Generic.HashSet<System.Guid>();

            // The walk up the ancestors is bounded at 64 steps. The item itself is never listed as
            // its own affected page, because only other pages need re-embedding.
            var self = EmbeddingPageItemHelper.NearestAncestorPageIdWithLayout(item, 64);
            if (self.HasValue && self.Value != item.ItemId)
            {
                result.Add(self.Value);
            }

            await AddPagesFromLinkDatabaseAsync(item, result, cancellationToken).ConfigureAwait(false);

            _traceLog.IfTracing<EmbeddingAffectedPagesResolver>(log => log.Debug($"Embedding affected pages for {item.ItemId}: {result.Count} page(s)."));

            return new System.Collections.Generic.List<System.Guid>(result);
        }

        private async System.Threading.Tasks.Task AddPagesFromLinkDatabaseAsync(ContentRef item, System.Collections.Generic.HashSet<System.Guid> result, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // A content item can carry many references; walk the answer pages until
                // the last one, bounded by page count and room.
                int added = 0;
                var page = ContentLinkPageRequest.First(ReferrerPageSize);
                // This loop has two bounds. The page-count limit reuses ReferrerPageSize, so it
                // allows at most 100 answer pages. The room limit stops once MaxReferrerPages (50)
                // pages have been added.
                for (int pages = 0; pages < ReferrerPageSize && added < MaxReferrerPages; pages++)
                {
                    var answer = await Operations.ContractBrowseRows
                        .ReferrersAnswerAsync(item, page, cancellationToken)
                        .ConfigureAwait(false);
                    // A null answer ends the walk quietly. Any pages collected so far are kept.
                    if (answer == null)
                    {
                        return;
                    }

                    // Completeness is logged only for the first answer page, so the warning
                    // appears once per item.
                    if (pages == 0 && answer.Completeness != ContentLinkCompleteness.Complete)
                    {
                        _traceLog.IfTracing<EmbeddingAffectedPagesResolver>(log => log.Debug($"Embedding affected pages for {item.ItemId}: the reference answer is {answer.Completeness}; pages it does not list may be affected too."));
                    }

                    // Only the remaining room is passed on. With 48 pages already added, at most 2
                    // more are taken from this answer page.
                    added += AddLayoutReferrers(item, answer.Rows, result, MaxReferrerPages - added);
                    if (answer.IsLastPage)
                    {
                        break;
                    }

                    // The next request is derived from the answer just received, so pages must be
                    // requested in order.
                    page = page.Next(answer);
                }
            }
            catch (System.Exception ex)
            {
                _traceLog.Error<EmbeddingAffectedPagesResolver>($"Link database lookup failed for item {item.ItemId}.", ex);
            }
        }

        private static int AddLayoutReferrers(ContentRef item, System.Collections.Generic.IReadOnlyList<ContentLinkRow> referrers, System.Collections.Generic.HashSet<System.Guid> result, int room)
        {
            int added = 0;
            foreach (var link in referrers)
            {
                // Once the room is used up, the rest of the rows are ignored. Rows already in the
                // set do not use up room, because only new additions are counted.
                if (added >= room)
                {
                    break;
                }

                if (!IsLayoutReferrer(link))
                {
                    continue;
                }

                // The link database has no language column, so admit only sources in the
                // item's own store that have a presentation layout.
                ContentRef source = link.Source;
                // Rows from other stores are dropped even when the item ids match. Comparison is
                // ordinal, so store names that differ only by case count as different stores.
                if (source.ItemId == System.Guid.Empty
                    || !System.StringComparer.Ordinal.Equals(source.StoreId, item.StoreId)
                    || !EmbeddingLayoutFieldHelper.HasPresentationLayout(source)
                    || source.ItemId == item.ItemId)
                {
                    continue;
                }

                if (result.Add(source.ItemId))
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Whether the reference row comes from a layout or final layout field.
        /// </summary>
        private static bool IsLayoutReferrer(ContentLinkRow link)
        {
            return link != null && EmbeddingLayoutFieldHelper.IsLayoutOrFinalLayoutField(link.FieldName);
        }
    }
}
