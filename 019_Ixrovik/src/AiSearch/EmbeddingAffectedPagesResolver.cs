/*
 * Collects the IDs of pages affected when an item changes: its nearest ancestor page with a
 * layout, plus pages that reference it from a layout or final-layout field according to the
 * Sitecore link database. IDs are deduplicated in a HashSet and the item's own ID is left out.
 * Link database failures are logged and the pages found so far are kept.
 */
using Ixrovik.Helpers;
using Ixrovik.Services;
using Sitecore;
using Sitecore.Data.Items;
using Sitecore.Links;
using System;
using System.Collections.Generic;

namespace Ixrovik.AiSearch
{
    public class EmbeddingAffectedPagesResolver : IEmbeddingAffectedPagesResolver
    {
        private readonly ITraceLog _traceLog;
        /// <summary>
        /// Caps how many referrer pages are added per item; the count includes only newly added
        /// IDs.
        /// </summary>
        private const int MaxReferrerPages = 50;

        public EmbeddingAffectedPagesResolver(ITraceLog traceLog)
        {
            _traceLog = traceLog;
        }

        public IReadOnlyList<Guid> ResolveAffectedPageIds(Item item)
        {
            if (item == null) return Array.Empty<Guid>();

            var result = new HashSet<Guid>();

            Item? containingPage = EmbeddingPageItemHelper.FindNearestAncestorPageWithLayout(item, 64);
            // The item is not listed as its own containing page.
            if (containingPage != null && containingPage.ID != item.ID)
                result.Add(containingPage.ID.Guid);

            AddPagesFromLinkDatabase(item, result);

            _traceLog.IfTracing<EmbeddingAffectedPagesResolver>(log =>
                log.Debug($"Embedding affected pages for {item.ID.Guid}: {result.Count} page(s)."));

            // The result is copied into a list; the order follows HashSet enumeration and is not
            // defined.
            return new List<Guid>(result);
        }

        private void AddPagesFromLinkDatabase(Item item, HashSet<Guid> result)
        {
            try
            {
                ItemLink[] referrers = Globals.LinkDatabase.GetReferrers(item);
                if (referrers == null) return;

                int added = 0;
                foreach (ItemLink link in referrers)
                {
                    // Skipped links and IDs already in the set, such as the ancestor page, do not
                    // count toward the cap.
                    if (added >= MaxReferrerPages)
                    {
                        break;
                    }

                    // Only links from layout or final-layout fields count, so other references to
                    // the item are ignored.
                    if (!IsLayoutReferrer(link)) continue;

                    Item? source = link.GetSourceItem();
                    if (source == null) continue;
                    if (!EmbeddingPageItemHelper.HasPresentationLayout(source)) continue;
                    if (source.ID == item.ID) continue;

                    if (result.Add(source.ID.Guid)) added++;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the method returns normally, so
                // ResolveAffectedPageIds still returns the ancestor page and any referrers added
                // before the failure.
                _traceLog.Error<EmbeddingAffectedPagesResolver>(
                    $"Link database lookup failed for item {item.ID.Guid}.", ex);
            }
        }

        private static bool IsLayoutReferrer(ItemLink link)
        {
            if (link == null) return false;
            return EmbeddingLayoutFieldHelper.IsLayoutOrFinalLayoutField(link.SourceFieldID);
        }
    }
}
