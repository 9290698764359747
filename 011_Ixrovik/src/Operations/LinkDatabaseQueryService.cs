using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Ai.Functions;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Backs "get_item_references" and "get_item_references_outgoing" through the common content-link contract.
    /// Every read resolves the item's store and reads that store's link rows; an answer reports its
    /// completeness ("complete", "visibleOnly" or "stale") and whether the reference index is current.
    /// </summary>
    public class LinkDatabaseQueryService
    {
        public const int DefaultLimitPerItem = 50;
        public const int MaxLimitPerItem = 200;
        public const int MaxItemsRead = 1000;
        public const int MaxPanelPages = 5;

        public const string Complete = "complete";
        public const string VisibleOnly = "visibleOnly";
        public const string Stale = "stale";

        private readonly ITraceLog _traceLog;
        private readonly IContentStores _stores;

        public LinkDatabaseQueryService(ITraceLog traceLog, IContentStores stores = null)
        {
            _traceLog = traceLog;
            _stores = stores;
        }

        public int NormalizeLimit(int requestedLimit)
        {
            if (requestedLimit <= 0)
                return DefaultLimitPerItem;
            return Math.Min(requestedLimit, MaxLimitPerItem);
        }

        public Task<List<ItemReferenceInfo>> GetItemReferrersAsync(
            IEnumerable<ItemDescriptor> items, int limitPerItem = DefaultLimitPerItem, CancellationToken cancellationToken = default)
        {
            return GetItemReferrersAsync(LoadRequested(items), limitPerItem, cancellationToken);
        }

        public Task<List<ItemOutgoingReferenceInfo>> GetItemOutgoingReferencesAsync(
            IEnumerable<ItemDescriptor> items, int limitPerItem = DefaultLimitPerItem, CancellationToken cancellationToken = default)
        {
            return GetItemOutgoingReferencesAsync(LoadRequested(items), limitPerItem, cancellationToken);
        }

        public Task<List<ProjectedItemReferenceInfo>> GetItemReferrersProjectedAsync(
            IEnumerable<ItemDescriptor> items, int limitPerItem, IReadOnlyList<string> attributes, int assemblyCeiling,
            Func<AgentItemRow, bool> mayReadRow = null, CancellationToken cancellationToken = default)
        {
            return GetItemReferrersProjectedAsync(LoadRequested(items), limitPerItem, attributes, assemblyCeiling, mayReadRow, cancellationToken);
        }

        public Task<List<ProjectedItemOutgoingReferenceInfo>> GetItemOutgoingReferencesProjectedAsync(
            IEnumerable<ItemDescriptor> items, int limitPerItem, IReadOnlyList<string> attributes, int assemblyCeiling,
            Func<AgentItemRow, bool> mayReadRow = null, CancellationToken cancellationToken = default)
        {
            return GetItemOutgoingReferencesProjectedAsync(LoadRequested(items), limitPerItem, attributes, assemblyCeiling, mayReadRow, cancellationToken);
        }

        /// <summary>
        /// Core referrer query over an already-resolved descriptor set; null entries are skipped.
        /// </summary>
        public async Task<List<ItemReferenceInfo>> GetItemReferrersAsync(
            IEnumerable<Content.ContentItemDescriptor> items, int limitPerItem = DefaultLimitPerItem, CancellationToken cancellationToken = default)
        {
            int normalizedLimit = NormalizeLimit(limitPerItem);
            var results = new List<ItemReferenceInfo>();

            // A null item list yields an empty result, and null descriptors are skipped, so
            // results can be shorter than the input.
            foreach (Content.ContentItemDescriptor item in items ?? Enumerable.Empty<Content.ContentItemDescriptor>())
            {
                if (item == null)
                    continue;
                results.Add(await BuildItemReferrerInfoAsync(item, normalizedLimit, cancellationToken).ConfigureAwait(false));
            }

            return results;
        }

        /// <summary>Core outgoing-reference query over an already-resolved descriptor set.</summary>
        public async Task<List<ItemOutgoingReferenceInfo>> GetItemOutgoingReferencesAsync(
            IEnumerable<Content.ContentItemDescriptor> items, int limitPerItem = DefaultLimitPerItem, CancellationToken cancellationToken = default)
        {
            int normalizedLimit = NormalizeLimit(limitPerItem);
            var results = new List<ItemOutgoingReferenceInfo>();

            foreach (Content.ContentItemDescriptor item in items ?? Enumerable.Empty<Content.ContentItemDescriptor>())
            {
                if (item == null)
                    continue;
                results.Add(await BuildItemOutgoingReferenceInfoAsync(item, normalizedLimit, cancellationToken).ConfigureAwait(false));
            }

            return results;
        }

        /// <summary>
        /// Projection sibling of <see cref="GetItemReferrersAsync(IEnumerable{Content.ContentItemDescriptor}, int, CancellationToken)"/>:
        /// each referring item becomes one row projected onto the requested attributes, plus the
        /// names of the fields that hold the reference.
        /// </summary>
        public async Task<List<ProjectedItemReferenceInfo>> GetItemReferrersProjectedAsync(
            IEnumerable<Content.ContentItemDescriptor> items, int limitPerItem, IReadOnlyList<string> attributes, int assemblyCeiling,
            Func<AgentItemRow, bool> mayReadRow = null, CancellationToken cancellationToken = default)
        {
            int effectiveAssemblyLimit = GetEffectiveAssemblyLimit(limitPerItem, assemblyCeiling);
            var results = new List<ProjectedItemReferenceInfo>();

            foreach (Content.ContentItemDescriptor item in items ?? Enumerable.Empty<Content.ContentItemDescriptor>())
            {
                if (item == null)
                    continue;
                results.Add(await BuildItemReferrerInfoProjectedAsync(item, attributes, effectiveAssemblyLimit, mayReadRow, cancellationToken).ConfigureAwait(false));
            }

            return results;
        }

        /// <summary>
        /// Projection sibling of <see cref="GetItemOutgoingReferencesAsync(IEnumerable{Content.ContentItemDescriptor}, int, CancellationToken)"/>.
        /// A target that is missing or that the caller may not read is projected as an unresolved stub
        /// with targetExists=false.
        /// </summary>
        public async Task<List<ProjectedItemOutgoingReferenceInfo>> GetItemOutgoingReferencesProjectedAsync(
            IEnumerable<Content.ContentItemDescriptor> items, int limitPerItem, IReadOnlyList<string> attributes, int assemblyCeiling,
            Func<AgentItemRow, bool> mayReadRow = null, CancellationToken cancellationToken = default)
        {
            int effectiveAssemblyLimit = GetEffectiveAssemblyLimit(limitPerItem, assemblyCeiling);
            var results = new List<ProjectedItemOutgoingReferenceInfo>();

            foreach (Content.ContentItemDescriptor item in items ?? Enumerable.Empty<Content.ContentItemDescriptor>())
            {
                if (item == null)
                    continue;
                results.Add(await BuildItemOutgoingReferenceInfoProjectedAsync(item, attributes, effectiveAssemblyLimit, mayReadRow, cancellationToken).ConfigureAwait(false));
            }

            return results;
        }

        /// <summary>Resolves each requested descriptor once through the content seam.</summary>
        private List<Content.ContentItemDescriptor> LoadRequested(IEnumerable<ItemDescriptor> descriptors)
        {
            // Injected stores take precedence; otherwise the shared contract-gated stores are
            // used, and both are read through the person read route.
            IContentStores registry = PersonReadRoute.Over(_stores ?? ContractGatedReads.Stores);
            return (descriptors ?? Enumerable.Empty<ItemDescriptor>())
                .Where(descriptor => descriptor != null)
                .Select(descriptor => ContractServiceReads.Read(descriptor, registry))
                .Where(item => item != null)
                .ToList();
        }

        /// <summary>Row read services routed through the person read route, for stub enrichment.</summary>
        private static IContentStores RowReads()
        {
            return PersonReadRoute.Over(ContractBrowseRows.Stores);
        }

        /// <summary>A store's browse service; null when the store is not configured or its resolution fails.</summary>
        private static IContentBrowse BrowseOf(string storeId)
        {
            // A blank store id is treated as an unconfigured store rather than passed to the
            // resolver.
            if (string.IsNullOrWhiteSpace(storeId))
                return null;
            try
            {
                return RowReads()?.Resolve(storeId)?.Browse;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The reference of the item as it stands on its own language, tracking saves made since.</summary>
        private static ContentRef MovingReferenceOf(Content.ContentItemDescriptor item)
        {
            // A reference needs an id, a store and a language; any missing part yields no
            // reference and every read for the item returns null.
            if (item == null || item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.StoreId) || string.IsNullOrWhiteSpace(item.LanguageName))
                return null;
            // VersionSelector.Current follows the item's latest saves rather than pinning the
            // version that was loaded.
            return new ContentRef(item.StoreId, item.Id, item.LanguageName, VersionSelector.Current);
        }

        /// <summary>One page of the item's usage rows; null on any store failure.</summary>
        private static async Task<ContentLinkAnswer> PageOf(
            Content.ContentItemDescriptor item, ContentLinkDirection direction, ContentLinkPageRequest page, CancellationToken cancellationToken)
        {
            ContentRef reference = MovingReferenceOf(item);
            IContentBrowse browse = reference == null ? null : BrowseOf(reference.StoreId);
            if (browse == null)
                return null;
            try
            {
                return await ContentLinkReads.AnswerAsync(browse, reference, direction, page, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>All rows of one direction up to <see cref="MaxItemsRead"/>; null on any store failure.</summary>
        private static async Task<ContentLinkAnswer> ReadOf(
            Content.ContentItemDescriptor item, ContentLinkDirection direction, CancellationToken cancellationToken)
        {
            ContentRef reference = MovingReferenceOf(item);
            IContentBrowse browse = reference == null ? null : BrowseOf(reference.StoreId);
            if (browse == null)
                return null;
            try
            {
                // The read stops at MaxItemsRead rows, so any total derived from these rows is
                // capped at 1000.
                return await ContentLinkReads.ReadAsync(browse, reference, direction, MaxItemsRead, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the referrer pages in order, at most <see cref="MaxPanelPages"/> of them, until
        /// <paramref name="takePage"/> reports the wanted rows are resolved or the list runs out,
        /// merging every page read into one cumulative answer. <paramref name="takePage"/> always runs
        /// on the first page, even an empty one.
        /// </summary>
        private static async Task<ContentLinkAnswer> ReadReferrerPagesAsync(
            Content.ContentItemDescriptor item, int limit, Func<ContentLinkAnswer, bool> takePage, CancellationToken cancellationToken)
        {
            ContentLinkAnswer merged = null;
            // The page size is clamped to 1..MaxItemsRead, so a zero or negative limit still asks
            // for one row per page and a limit of 5000 asks for 1000.
            ContentLinkPageRequest nextPage = ContentLinkPageRequest.First(Math.Max(1, Math.Min(limit, MaxItemsRead)));
            int pages = 0;

            // At most MaxPanelPages pages are read, so with a page size of 50 no more than 250
            // referrer rows are examined even when takePage never reports enough.
            while (pages < MaxPanelPages)
            {
                ContentLinkAnswer page = await PageOf(item, ContentLinkDirection.Referrers, nextPage, cancellationToken).ConfigureAwait(false);
                // A failed page read ends the walk but keeps what was merged so far; only a
                // failure on the very first page yields a null answer.
                if (page == null)
                    break;
                // Every page read is merged, including the one on which takePage stops, so the
                // merged rows can hold more rows than were turned into results.
                merged = merged == null ? page : ContentLinkReads.Merge(merged, page);

                // takePage runs before the last-page check so that a final or only page is still
                // consumed.
                if (takePage(page))
                    break;
                if (page.IsLastPage)
                    break;
                // The next request is derived from the page just read, so the pages must be walked
                // strictly in order.
                nextPage = nextPage.Next(page);
                pages++;
            }

            return merged;
        }

        /// <summary>An item-shaped descriptor of a content reference; null when it cannot be described.</summary>
        private static ContentStub DescribeRow(ContentRef reference)
        {
            IContentBrowse browse = reference == null ? null : BrowseOf(reference.StoreId);
            if (browse == null)
                return null;
            try
            {
                return browse.Describe(reference);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The item's own presentation (icon value and layout presence) in its store.</summary>
        private static ContentPresentation PresentationOfRow(ContentRef reference)
        {
            // An empty item id yields no presentation, so the item has no layout and no icon.
            if (reference == null || reference.ItemId == Guid.Empty)
                return null;
            IContentBrowse browse = BrowseOf(reference.StoreId);
            if (browse == null)
                return null;
            try
            {
                return browse.PresentationOf(reference);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The persisted version number of an exactly versioned row; null for "current" or unversioned rows.</summary>
        private static int? VersionNumberOfRow(ContentRef reference)
        {
            // Moving and unversioned references have no persisted number to report; RowFor then
            // uses 0.
            if (reference == null || reference.Version.IsMoving || reference.Version.IsUnversioned)
                return null;
            try
            {
                return RowReads()?.Resolve(reference.StoreId)?.Editable?.PersistedVersionOf(reference.Version);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The wire word for a usage answer's completeness; null for an absent answer.</summary>
        internal static string CompletenessOnTheWire(ContentLinkAnswer answer)
        {
            if (answer == null)
                return null;
            // Any completeness value other than Complete or VisibleOnly is reported as "stale".
            switch (answer.Completeness)
            {
                case ContentLinkCompleteness.Complete:
                    return Complete;
                case ContentLinkCompleteness.VisibleOnly:
                    return VisibleOnly;
                default:
                    return Stale;
            }
        }

        /// <summary>
        /// The wire word for a usage answer's inventory status. Only "not current" is declared:
        /// an absent field leaves the answer's currency unknown rather than claiming it.
        /// </summary>
        internal static bool? CurrentOnTheWire(ContentLinkAnswer answer)
        {
            // Null means "not declared" rather than "current", so a complete, current answer adds
            // no field to the wire.
            return answer == null || answer.IsCurrent ? (bool?)null : false;
        }

        /// <summary>
        /// The prose suffix a tool appends to its note when references could not be read from the
        /// live index: the oldest as-of among those rows, so a consumer knows how recent a reference
        /// the answer could miss may be. Null when the whole table is current.
        /// </summary>
        internal static string LaggingAnswerNote(IEnumerable<bool?> current, IEnumerable<DateTimeOffset?> asOf)
        {
            var stateList = current != null ? current.ToList() : null;
            if (stateList == null)
                stateList = new List<bool?>();
            var backedByIndex = stateList;
            // Only an explicit false marks a row as lagging; a null entry counts as unknown, and
            // an empty or null list gives no note.
            if (!backedByIndex.Any(value => value == false))
                return null;

            // Zip pairs the as-of times with the states by position and stops at the shorter
            // sequence, so lagging rows past the end of the as-of list contribute no time.
            var lagTimes = (asOf ?? Enumerable.Empty<DateTimeOffset?>())
                .Zip(backedByIndex.Cast<bool?>(), (time, live) => live == false ? time : (DateTimeOffset?)null)
                .Where(time => time != null)
                .Select(time => time.Value)
                .ToList();
            // The oldest lagging as-of is reported because it bounds how far back a missing
            // reference could reach; with lagging rows but no known times a generic note is
            // returned.
            return lagTimes.Count > 0
                ? " The reference index answers as of " + lagTimes.Min().UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                  + " UTC: a reference made since then may not be listed yet."
                : " The reference index lags writes: a reference made in the last moments may not be listed yet.";
        }

        /// <summary>The in-store item behind the other end of a group, in the requested language when one is stored.</summary>
        private static ReferencingItemInfo ReferencingItemOf(IReadOnlyList<ContentLinkRow> groupLinks, string preferredLanguage)
        {
            // Rows in the preferred language are tried first; the first row whose source resolves
            // supplies the item, so a group still resolves when only another language's row can be
            // described.
            AgentItemRow agentItem = groupLinks
                .OrderByDescending(link => string.Equals(link.Source.Locale, preferredLanguage, StringComparison.OrdinalIgnoreCase))
                .Select(ResolveSourceItem)
                .FirstOrDefault(candidate => candidate != null);
            // A group whose source cannot be described in any language is dropped rather than
            // listed as an unnamed referrer.
            if (agentItem == null)
                return null;

            var fieldNames = new List<string>();
            var languages = new List<string>();
            // Field names and languages are gathered across every row in the group, each once, in
            // first-seen order, skipping empty values.
            foreach (ContentLinkRow link in groupLinks)
            {
                string fieldName = link.FieldName;
                if (!string.IsNullOrEmpty(fieldName) && !fieldNames.Contains(fieldName))
                    fieldNames.Add(fieldName);
                string language = link.Source.Locale;
                if (!string.IsNullOrEmpty(language) && !languages.Contains(language))
                    languages.Add(language);
            }

            return new ReferencingItemInfo
            {
                Id = agentItem.Id.ToString(),
                Name = agentItem.Name,
                Path = agentItem.Path,
                FieldNames = fieldNames,
                Icon = IconOf(agentItem),
                TemplateName = agentItem.TypeName,
                Language = agentItem.Locale,
                Languages = languages,
                Database = agentItem.StoreId
            };
        }

        private async Task<ItemReferenceInfo> BuildItemReferrerInfoAsync(Content.ContentItemDescriptor item, int limitPerItem, CancellationToken cancellationToken)
        {
            var referenceInfo = new ItemReferenceInfo
            {
                Item = ToIdentityDescriptor(item),
                ReferencingItems = new List<ReferencingItemInfo>()
            };

            try
            {
                string preferredLanguage = item.LanguageName;

                ContentLinkAnswer answer = await ReadReferrerPagesAsync(item, limitPerItem, page =>
                {
                    foreach (IReadOnlyList<ContentLinkRow> groupLinks in ContentLinkPaging.GroupByOtherEnd(page.Rows, ContentLinkDirection.Referrers))
                    {
                        // The limit is checked before each group, so a page holding more groups
                        // than the remaining room adds only up to the limit.
                        if (referenceInfo.ReferencingItems.Count >= limitPerItem)
                            break;
                        ReferencingItemInfo referencingItem = ReferencingItemOf(groupLinks, preferredLanguage);
                        if (referencingItem != null)
                            referenceInfo.ReferencingItems.Add(referencingItem);
                    }
                    // Returning true stops the page walk once the limit is met; groups that
                    // resolve to null do not count toward it.
                    return referenceInfo.ReferencingItems.Count >= limitPerItem;
                }, cancellationToken).ConfigureAwait(false);

                // A null answer means the store could not be read; the item is returned with an
                // empty list and no completeness or total.
                if (answer == null)
                    return referenceInfo;

                referenceInfo.Completeness = CompletenessOnTheWire(answer);
                referenceInfo.AsOf = answer.AsOf;
                referenceInfo.Current = CurrentOnTheWire(answer);
                // When the store gives no total, the count falls back to distinct source items
                // among the rows read, which may be fewer than all referrers if the walk stopped
                // early.
                referenceInfo.TotalReferenceCount = answer.Total
                    ?? answer.Rows.Select(SourceKeyOf).Distinct().Count();
            }
            catch (Exception exception)
            {
                // Errors are logged and the partly filled entry is still returned, so one failing
                // item does not fail the batch.
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting referrers for item {item.Id}", exception);
            }

            return referenceInfo;
        }

        private async Task<ItemOutgoingReferenceInfo> BuildItemOutgoingReferenceInfoAsync(Content.ContentItemDescriptor item, int limitPerItem, CancellationToken cancellationToken)
        {
            var referenceInfo = new ItemOutgoingReferenceInfo
            {
                Item = ToIdentityDescriptor(item),
                ReferencedItems = new List<OutgoingItemLinkInfo>()
            };

            try
            {
                ContentLinkAnswer answer = await ReadOf(item, ContentLinkDirection.References, cancellationToken).ConfigureAwait(false);
                if (answer == null)
                    return referenceInfo;

                referenceInfo.Completeness = CompletenessOnTheWire(answer);
                referenceInfo.AsOf = answer.AsOf;
                referenceInfo.Current = CurrentOnTheWire(answer);
                IReadOnlyList<ContentLinkRow> userRows = answer.Rows;
                // The total counts link rows, not distinct targets, so one target referenced from
                // two fields counts twice.
                referenceInfo.TotalReferenceCount = userRows.Count;

                // Only the first limitPerItem rows are resolved, but the total above still
                // reflects every row read, up to MaxItemsRead.
                foreach (ContentLinkRow referenceLink in userRows.Take(limitPerItem))
                {
                    AgentItemRow targetItem = ResolveTargetItem(referenceLink);
                    // An empty target id is sent as null rather than as an all-zero id.
                    string targetId = referenceLink.Target.ItemId != Guid.Empty ? referenceLink.Target.ItemId.ToString() : null;

                    referenceInfo.ReferencedItems.Add(new OutgoingItemLinkInfo
                    {
                        TargetId = targetId,
                        TargetName = targetItem?.Name,
                        TargetPath = targetItem?.Path,
                        FieldName = referenceLink.FieldName,
                        TargetExists = targetItem != null
                    });
                }
            }
            catch (Exception exception)
            {
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting outgoing references for item {item.Id}", exception);
            }

            return referenceInfo;
        }

        /// <summary>
        /// Copies a usage answer's inventory status onto a wire node: an incomplete answer surfaces its
        /// full state, a complete but lagging one only its as-of and "not current", and a complete,
        /// current one leaves the node untouched.
        /// </summary>
        private static void StateOnTheAgentWire(ContentLinkAnswer answer, Action<string, DateTimeOffset?, bool?> state)
        {
            // An incomplete answer reports completeness, as-of and currency together, because a
            // partial list without its state would read as the whole list.
            if (answer.Completeness != ContentLinkCompleteness.Complete)
            {
                state(CompletenessOnTheWire(answer), answer.AsOf, CurrentOnTheWire(answer));
                return;
            }

            // A complete answer that lags reports only as-of and "not current", leaving
            // completeness empty so the answer does not claim to be partial.
            if (!answer.IsCurrent)
                state(null, answer.AsOf, false);
        }

        private async Task<ProjectedItemReferenceInfo> BuildItemReferrerInfoProjectedAsync(
            Content.ContentItemDescriptor item, IReadOnlyList<string> attributes, int assemblyLimit,
            Func<AgentItemRow, bool> mayReadRow, CancellationToken cancellationToken)
        {
            var referenceInfo = new ProjectedItemReferenceInfo
            {
                Item = ItemDescriptors.From(item)
            };

            try
            {
                Func<ContentLinkRow, AgentItemRow> resolveSource = ResolveSourceItem;
                Func<AgentItemRow, IReadOnlyList<ContentLinkRow>, ProjectedItemRow> rowFactory = (sourceItem, groupLinks) =>
                {
                    var fieldNames = new List<string>();
                    foreach (ContentLinkRow referenceLink in groupLinks)
                    {
                        string fieldName = referenceLink.FieldName;
                        if (!string.IsNullOrEmpty(fieldName) && !fieldNames.Contains(fieldName))
                            fieldNames.Add(fieldName);
                    }
                    Newtonsoft.Json.Linq.JObject attributeNode = Project(sourceItem, attributes);
                    attributeNode.Add("fieldNames", Newtonsoft.Json.Linq.JArray.FromObject(fieldNames));
                    return new ProjectedItemRow(attributeNode, sourceItem.ToItemDescriptor());
                };

                ContentLinkAnswer answer;
                // Without a read filter the referrer pages can be walked and stopped early; with a
                // filter every row is read first so the total counts only the rows the caller may
                // see.
                if (mayReadRow == null)
                {
                    answer = await ReadReferrerPagesAsync(item, assemblyLimit, page =>
                    {
                        LinkRowAssemblyCore.AssembleReferrerRows(
                            page.Rows, SourceKeyOf, resolveSource, rowFactory, assemblyLimit, referenceInfo.Rows);
                        return referenceInfo.Rows.Count >= assemblyLimit;
                    }, cancellationToken).ConfigureAwait(false);

                    if (answer == null)
                        return referenceInfo;
                    referenceInfo.TotalReferenceCount = answer.Total
                        ?? answer.Rows.Select(SourceKeyOf).Distinct().Count();
                }
                else
                {
                    // Each row's resolved source is kept so assembly reuses the row the filter saw.
                    answer = await ReadOf(item, ContentLinkDirection.Referrers, cancellationToken).ConfigureAwait(false);
                    if (answer == null)
                        return referenceInfo;

                    var sources = new Dictionary<ContentLinkRow, AgentItemRow>();
                    var visibleRows = new List<ContentLinkRow>();
                    foreach (ContentLinkRow fleshedRow in answer.Rows)
                    {
                        AgentItemRow source = ResolveSourceItem(fleshedRow);
                        // A row whose source cannot be resolved is kept rather than filtered,
                        // since there is no item to test; only resolved sources the caller may not
                        // read are dropped.
                        if (source != null && !mayReadRow(source))
                            continue;
                        // Rows are keyed by reference, and the first resolution of a row is kept,
                        // so a duplicate row does not trigger a second store lookup.
                        if (fleshedRow != null && !sources.ContainsKey(fleshedRow))
                            sources.Add(fleshedRow, source);
                        visibleRows.Add(fleshedRow);
                    }
                    // Rows not seen by the filter are resolved afresh; rows the filter saw reuse
                    // the exact source it approved, so assembly cannot project an item that
                    // resolves differently on a second read.
                    resolveSource = row => row != null && sources.TryGetValue(row, out AgentItemRow cached) ? cached : ResolveSourceItem(row);

                    // The visible total is taken before assembly, so it counts every visible
                    // source even when assembly stops at the limit.
                    referenceInfo.TotalReferenceCount = visibleRows.Select(SourceKeyOf).Distinct().Count();
                    LinkRowAssemblyCore.AssembleReferrerRows(
                        visibleRows, SourceKeyOf, resolveSource, rowFactory, assemblyLimit, referenceInfo.Rows);
                }

                // State is copied after assembly, so it is set on the filtered and unfiltered
                // paths alike but skipped when the read returned null.
                StateOnTheAgentWire(answer,
                    (completeness, asOf, current) =>
                    {
                        referenceInfo.Completeness = completeness;
                        referenceInfo.AsOf = asOf;
                        referenceInfo.Current = current;
                    });
            }
            catch (Exception exception)
            {
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting projected referrers for item {item.Id}", exception);
            }

            return referenceInfo;
        }

        private async Task<ProjectedItemOutgoingReferenceInfo> BuildItemOutgoingReferenceInfoProjectedAsync(
            Content.ContentItemDescriptor item, IReadOnlyList<string> attributes, int assemblyLimit, Func<AgentItemRow, bool> mayReadRow, CancellationToken cancellationToken)
        {
            var referenceInfo = new ProjectedItemOutgoingReferenceInfo
            {
                Item = ItemDescriptors.From(item)
            };

            try
            {
                ContentLinkAnswer answer = await ReadOf(item, ContentLinkDirection.References, cancellationToken).ConfigureAwait(false);
                if (answer == null)
                    return referenceInfo;

                StateOnTheAgentWire(answer, (completeness, asOf, current) =>
                {
                    referenceInfo.Completeness = completeness;
                    referenceInfo.AsOf = asOf;
                    referenceInfo.Current = current;
                });

                IReadOnlyList<ContentLinkRow> userRows = answer.Rows;
                referenceInfo.TotalReferenceCount = userRows.Count;

                LinkRowAssemblyCore.AssembleOutgoingRows(userRows, referenceLink =>
                {
                    AgentItemRow targetItem = ResolveTargetItem(referenceLink);
                    // Links are rows in their source store and do not prove read permission in the
                    // target item's own store. The caller's filter may downgrade the pair to an
                    // unresolved stub; without a filter the pair passes through untouched.
                    if (targetItem != null && mayReadRow != null && !mayReadRow(targetItem))
                        targetItem = null;

                    string fieldName = referenceLink.FieldName;
                    Newtonsoft.Json.Linq.JObject attributeNode = targetItem != null
                        ? Project(targetItem, attributes)
                        : ItemStubAttributeMapper.ProjectUnresolved(referenceLink.Target.ItemId, attributes);
                    // A null field name is written as an explicit JSON null so the key is always
                    // present on every row.
                    attributeNode.Add("fieldName", fieldName == null ? Newtonsoft.Json.Linq.JValue.CreateNull() : new Newtonsoft.Json.Linq.JValue(fieldName));
                    attributeNode.Add("targetExists", targetItem != null);
                    // A stub row carries no item descriptor, so consumers can tell a projected
                    // target from an unresolved one.
                    return new ProjectedItemRow(attributeNode, targetItem?.ToItemDescriptor());
                }, assemblyLimit, referenceInfo.Rows);
            }
            catch (Exception exception)
            {
                _traceLog.Error<LinkDatabaseQueryService>($"Error getting projected outgoing references for item {item.Id}", exception);
            }

            return referenceInfo;
        }

        /// <summary>
        /// Projects a tool row for the request's attribute set, reusing the canonical mapper so
        /// projected tools, display attributes, and documents stay on one attribute contract.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject Project(AgentItemRow item, IReadOnlyList<string> attributes)
        {
            return ItemStubAttributeMapper.Project(item, attributes, HasLayout, IconOf);
        }

        /// <summary>The store coordinates of a row-backed item as it currently stands.</summary>
        private static ContentRef AsItStands(AgentItemRow candidate)
        {
            return new ContentRef(candidate.StoreId, candidate.Id, candidate.Locale, VersionSelector.Current);
        }

        /// <summary>Whether the item's presentation in its own store reports a layout.</summary>
        private static bool HasLayout(AgentItemRow candidate)
        {
            return PresentationOfRow(AsItStands(candidate))?.HasLayout == true;
        }

        /// <summary>The normalized front-end URL of the item's icon.</summary>
        private static string IconOf(AgentItemRow candidate)
        {
            return Helper.ResolveItemIconUrl(PresentationOfRow(AsItStands(candidate))?.Icon, false);
        }

        /// <summary>
        /// Resolves assembly aggregation: at least the page size, raised to the request's assembly
        /// ceiling, which is capped at <see cref="MaxLimitPerItem"/>.
        /// </summary>
        private int GetEffectiveAssemblyLimit(int limitPerItem, int assemblyCeiling)
        {
            // The page limit falls back to DefaultLimitPerItem for zero or negative input.
            int pageLimit = NormalizeLimit(limitPerItem);
            // For example, a limit of 20 with ceiling 120 gives 120; ceiling 0 gives 20; ceiling
            // 500 is capped to 200; limit 300 with ceiling 100 gives 200.
            int requestedCeiling = assemblyCeiling <= 0 ? pageLimit : Math.Min(assemblyCeiling, MaxLimitPerItem);
            return Math.Max(pageLimit, requestedCeiling);
        }

        /// <summary>The item's descriptor without its database.</summary>
        private static ItemDescriptor ToIdentityDescriptor(Content.ContentItemDescriptor item)
        {
            ItemDescriptor descriptor = ItemDescriptors.From(item);
            // The database is cleared so the non-projected answers identify the item without
            // naming its store.
            descriptor.Database = null;
            return descriptor;
        }

        /// <summary>Distinct counting and deduplication both key on the source item.</summary>
        private static string SourceKeyOf(ContentLinkRow row)
        {
            // Store and id together make the key, so the same id in two stores counts as two
            // sources, and language versions of one item count once.
            return $"{row.Source.StoreId}:{row.Source.ItemId}";
        }

        /// <summary>The in-store item a row's source reference names, or null when the row names none or it cannot be resolved.</summary>
        private static AgentItemRow ResolveSourceItem(ContentLinkRow row)
        {
            if (row == null || row.Source.ItemId == Guid.Empty)
                return null;
            return RowFor(DescribeRow(row.Source));
        }

        /// <summary>The item a row's target reference names, described from that target's own store; null for a dangling reference.</summary>
        private static AgentItemRow ResolveTargetItem(ContentLinkRow row)
        {
            if (row == null || row.Target.ItemId == Guid.Empty)
                return null;
            // The target is described in its own store at its current version, whatever version
            // the link row names.
            return RowFor(DescribeRow(new ContentRef(row.Target.StoreId, row.Target.ItemId, row.Target.Locale, VersionSelector.Current)));
        }

        /// <summary>The tool row of a described item, with its persisted version number when exactly versioned.</summary>
        private static AgentItemRow RowFor(ContentStub stub)
        {
            // Items without an exact persisted version get version number 0.
            return stub == null ? null : new AgentItemRow(stub, VersionNumberOfRow(stub.Reference) ?? 0);
        }
    }
}
