/*
 * Finds content items in one store and language whose name contains the query text, asking an
 * entry-query extension once per scope and turning the matches into scored search results. Stores
 * that list in pages take a direct route: one request per requested or declared root, with type
 * filtering done on the listing rows. Other stores first build a scope plan from their declared
 * roots and those roots' shared parent. The planned scopes are queried, the parent or the roots
 * are name-matched locally, and the merged rows are deduplicated, ordered by name, described,
 * filtered by type and root, and scored by their position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;
using Ixrovik.Operations;

namespace Ixrovik.Search.Providers
{
    public sealed class ContentQueryNameSearchProvider : ISearchProvider
    {
        /// <summary>
        /// Row count asked for from the extension per scope on the non-paged path; the paged path
        /// asks for 100.
        /// </summary>
        private const int PageSize = 200;

        private readonly IContentExtensions _extensions;
        private readonly ITraceLog _traceLog;

        public ContentQueryNameSearchProvider(IContentExtensions extensions, ITraceLog traceLog)
        {
            _extensions = extensions ?? throw new ArgumentNullException(nameof(extensions));
            // The trace log may be null; every use goes through `?.`.
            _traceLog = traceLog;
        }

        public string Name => "content-query-name";

        public int Priority => 10;

        /// <summary>
        /// Needs at least three characters after trimming and no leading slash; " ab " fails, and
        /// so does "/home".
        /// </summary>
        public bool CanHandle(SearchContext context)
        {
            string queryText = (context?.Query ?? string.Empty).Trim();
            return queryText.Length >= 3 && !queryText.StartsWith("/");
        }

        public async Task<IList<SearchResult>> SearchAsync(SearchContext context)
        {
            string queryText = (context.Query ?? string.Empty).Trim();
            // Five times the requested count, but never below 100: MaxResults 10 gives 100, and 40
            // gives 200.
            int fetchLimit = Math.Max(context.MaxResults * 5, 100);
            string storeId = context.DatabaseName;
            // Without both a store and a language nothing can be described, so the result is an
            // empty list.
            if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(context.LanguageName))
            {
                return new List<SearchResult>();
            }

            SearchStoreReads reads = context.Reads;
            // May be null; the paged route then returns nothing, while the other route still
            // name-matches its root candidates.
            IEntryQueryExtension entries = PersonReadRoute.ExtensionFor<IEntryQueryExtension>(_extensions, storeId);
            if (reads.ListsInPages(storeId))
            {
                return await SearchPagedStoreAsync(context, entries, queryText, storeId, reads).ConfigureAwait(false);
            }

            ScopePlan plan = await BuildScopePlanAsync(reads, storeId, context.RootItems).ConfigureAwait(false);
            var candidates = new List<ContentQueryRow>();

            // Root candidates are never queried; they are matched by name here and shaped like
            // query rows so they merge with the rest.
            foreach (Scope item in plan.RootCandidates)
            {
                if (item != null && Contains(item.Name, queryText))
                {
                    candidates.Add(ToRow(item));
                }
            }

            foreach (Scope scope in plan.QueryScopes)
            {
                if (entries == null || !entries.Serves(scope.Id))
                {
                    continue;
                }

                ContentQueryResult result = await entries.EntriesAsync(new ContentQueryRequest
                {
                    ScopeId = scope.Id,
                    Text = queryText,
                    SortBy = "name",
                    Take = PageSize,
                }).ConfigureAwait(false);
                if (result == null)
                {
                    continue;
                }

                // Counts only rows that pass the name check, so each scope adds at most fetchLimit
                // matches.
                int accepted = 0;
                foreach (ContentQueryRow row in result.Rows)
                {
                    // Rows the extension returns are checked again against the text, and those
                    // whose name lacks it are skipped.
                    if (!Contains(row.Name, queryText))
                    {
                        continue;
                    }

                    candidates.Add(row);
                    if (++accepted >= fetchLimit)
                    {
                        break;
                    }
                }

                // A truncated answer is only logged; the rows already received are still used.
                if (result.Truncated)
                {
                    _traceLog?.Warn<ContentQueryNameSearchProvider>(
                        "Content name search stopped at the provider cap for scope " + scope.Path + ".");
                }
            }

            // Template ids that resolve to no type key are dropped; if none resolve, the list is
            // empty and the type filter below rejects every item.
            var typeKeys = context.TemplateIds == null || context.TemplateIds.Count == 0
                ? null
                : context.TemplateIds.Select(id => reads.TypeKeyOf(storeId, id)).Where(key => !string.IsNullOrEmpty(key)).ToList();
            // Grouping keeps the first row per id, so a root candidate wins over the same item
            // found by a query. The cut to fetchLimit happens before describing and filtering, so
            // the final count can fall below it. The index passed to Score counts only surviving
            // items.
            var results = candidates
                .GroupBy(row => row.Id)
                .Select(group => group.First())
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.Id)
                .Take(fetchLimit)
                .Select(row => reads.Describe(storeId, row.Id, context.LanguageName))
                .Where(item => item is not null)
                .Where(item => typeKeys == null || typeKeys.Contains(item.Stub.Type, StringComparer.Ordinal))
                .Where(item => context.RootItems == null || context.RootItems.Count == 0
                    || context.RootItems.Any(root => root is not null && reads.IsAtOrBelow(storeId, item.ItemId, root.ItemId)))
                .Select((item, index) => SearchResult.FromRow(item, Name, Score(item.Name, queryText, index)))
                .ToList();

            _traceLog?.Debug<ContentQueryNameSearchProvider>($"Content query name search returned {results.Count} results for query: {queryText}");
            return results;
        }

        private async Task<IList<SearchResult>> SearchPagedStoreAsync(SearchContext context, IEntryQueryExtension entries,
            string queryText, string storeId, SearchStoreReads reads)
        {
            var results = new List<SearchResult>();
            if (entries == null)
            {
                return results;
            }

            var scopes = new List<Guid>();
            // Requested roots are searched as given; otherwise the store's own declared roots are
            // used.
            bool requested = context.RootItems != null && context.RootItems.Count > 0;
            if (requested)
            {
                scopes.AddRange(context.RootItems.Where(root => root is not null).Select(root => root.ItemId));
            }
            else
            {
                foreach (ContentBrowseRoot root in await reads.RootsOfAsync(storeId).ConfigureAwait(false) ?? Array.Empty<ContentBrowseRoot>())
                {
                    if (root is not null && string.Equals(root.Reference.StoreId, storeId, StringComparison.Ordinal))
                    {
                        scopes.Add(root.Reference.ItemId);
                    }
                }
            }

            var typeKeys = context.TemplateIds == null || context.TemplateIds.Count == 0
                ? null
                : context.TemplateIds.Select(id => reads.TypeKeyOf(storeId, id)).Where(key => !string.IsNullOrEmpty(key)).ToList();
            var rows = new List<ContractRow>();
            var foundBelow = new Dictionary<Guid, Guid>();
            var seen = new HashSet<Guid>();
            // Duplicate scopes are queried once.
            foreach (Guid scope in scopes.Distinct())
            {
                if (!entries.Serves(scope))
                {
                    continue;
                }

                ContentQueryResult result = await entries.EntriesAsync(new ContentQueryRequest
                {
                    ScopeId = scope,
                    Text = queryText,
                    SortBy = "name",
                    Take = 100,
                }).ConfigureAwait(false);
                if (result is null)
                {
                    continue;
                }

                foreach (ContentQueryRow row in result.Rows)
                {
                    // The first scope to return an item claims it, so an item under two requested
                    // roots records only the first as its root.
                    if (!seen.Add(row.Id))
                    {
                        continue;
                    }

                    // Type filtering uses the listing row's own type value, before any row is
                    // built.
                    if (typeKeys != null && !typeKeys.Contains(row.ContentTypeId, StringComparer.Ordinal))
                    {
                        continue;
                    }

                    ContractRow item = reads.RowFromListing(storeId, row, context.LanguageName);
                    if (item is null)
                    {
                        continue;
                    }

                    rows.Add(item);
                    // FoundBelowRoot is recorded only when the caller asked for roots, since
                    // declared roots were not requested.
                    if (requested)
                    {
                        foundBelow[item.ItemId] = scope;
                    }
                }
            }

            // The same name-then-id order as the other route, so positions and scores are made the
            // same way.
            var ordered = rows.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.ItemId).ToList();
            for (int index = 0; index < ordered.Count; index++)
            {
                SearchResult result = SearchResult.FromRow(ordered[index], Name, Score(ordered[index].Name, queryText, index));
                if (foundBelow.TryGetValue(ordered[index].ItemId, out Guid root))
                {
                    result.FoundBelowRoot = root;
                }
                results.Add(result);
            }

            _traceLog?.Debug<ContentQueryNameSearchProvider>(
                $"Content query search (one page per scope) returned {results.Count} results for the text {queryText}");
            return results;
        }

        /// <summary>
        /// With requested roots that do not include the tree root, those roots are both queried and
        /// name-matched. Otherwise the declared roots, then any other children of the tree root,
        /// are queried, and the tree root itself is name-matched; with no tree root, the same
        /// scopes serve both roles.
        /// </summary>
        private static async Task<ScopePlan> BuildScopePlanAsync(SearchStoreReads reads, string storeId, IReadOnlyList<ContractRow> requestedRoots)
        {
            IReadOnlyList<ContentBrowseRoot> roots = await reads.RootsOfAsync(storeId).ConfigureAwait(false);
            var declared = (roots ?? Array.Empty<ContentBrowseRoot>())
                .Where(root => root != null && string.Equals(root.Reference.StoreId, storeId, StringComparison.Ordinal))
                .ToList();
            // The tree root is the parent of the first declared root that has one.
            ContentRef treeRootReference = declared.Select(root => root.Stub.Parent).FirstOrDefault(parent => parent != null);
            // Scope.Of returns null when the item cannot be described, so the tree root may be
            // null.
            Scope treeRoot = treeRootReference == null ? null : Scope.Of(reads.DescribeAtStoreDefault(storeId, treeRootReference.ItemId));
            IReadOnlyList<Scope> requested = requestedRoots?
                .Where(root => root != null)
                .Select(root => new Scope(root.ItemId, root.Name, root.Place))
                .ToList() ?? new List<Scope>();

            if (requestedRoots != null && requestedRoots.Count > 0
                && !requested.Any(root => treeRoot != null && root.Id == treeRoot.Id))
            {
                return new ScopePlan(requested, requested);
            }

            List<Scope> children = treeRoot == null
                ? new List<Scope>()
                : await ChildScopesAsync(reads, storeId, treeRoot.Id).ConfigureAwait(false);
            var scopes = new List<Scope>();
            foreach (ContentBrowseRoot root in declared)
            {
                // A declared root that is also a child takes the child's description; otherwise
                // its own stub is used.
                Scope preferred = children.FirstOrDefault(item => item.Id == root.Reference.ItemId) ?? Scope.Of(root.Stub);
                if (preferred != null && scopes.All(item => item.Id != preferred.Id))
                {
                    scopes.Add(preferred);
                }
            }

            // Children not already added follow the declared roots, so the declared order comes
            // first.
            scopes.AddRange(children.Where(child => scopes.All(scope => scope.Id != child.Id)));
            return new ScopePlan(scopes, treeRoot == null ? scopes : new[] { treeRoot });
        }

        private static async Task<List<Scope>> ChildScopesAsync(SearchStoreReads reads, string store, Guid parent)
        {
            IReadOnlyList<Guid> ids = await reads.ChildIdsOfAsync(store, parent).ConfigureAwait(false);
            return (ids ?? Array.Empty<Guid>())
                .Select(id => Scope.Of(reads.DescribeAtStoreDefault(store, id)))
                .Where(item => item != null)
                .ToList();
        }

        /// <summary>
        /// Only the id, name and path carry data; the other fields are left empty, null or at their
        /// default.
        /// </summary>
        private static ContentQueryRow ToRow(Scope item) =>
            new ContentQueryRow(
                item.Id,
                item.Name ?? string.Empty,
                string.IsNullOrWhiteSpace(item.Path) ? null : item.Path,
                string.Empty,
                string.Empty,
                null,
                null,
                null,
                default(ContentPublishState));

        /// <summary>
        /// A null or empty name never matches.
        /// </summary>
        private static bool Contains(string value, string query) =>
            !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The base falls by one per position, and matches earn bonuses: an exact match at index 0
        /// scores 1500, a prefix match at index 3 scores 1247, and a plain match at index 300
        /// scores 700. An exact match at index 300 (1200) can still rank below a prefix match at
        /// index 0 (1250).
        /// </summary>
        private static float Score(string name, string query, int index)
        {
            float score = 1000 - index;
            if (string.Equals(name, query, StringComparison.OrdinalIgnoreCase))
            {
                return score + 500;
            }

            if (name?.StartsWith(query, StringComparison.OrdinalIgnoreCase) == true)
            {
                return score + 250;
            }

            return score;
        }

        /// <summary>
        /// Id, name and path of a container searched by the extension or matched by name.
        /// </summary>
        private sealed class Scope
        {
            public Scope(Guid id, string name, string path)
            {
                Id = id;
                Name = name;
                Path = path;
            }

            /// <summary>
            /// Returns null for a null stub, which is why callers filter out nulls.
            /// </summary>
            public static Scope Of(ContentStub stub) => stub is null ? null : new Scope(stub.Reference.ItemId, stub.Name, stub.Place);

            public Guid Id { get; }

            public string Name { get; }

            public string Path { get; }
        }

        /// <summary>
        /// QueryScopes are sent to the extension, and RootCandidates are only name-matched locally.
        /// </summary>
        private sealed class ScopePlan
        {
            public ScopePlan(IReadOnlyList<Scope> queryScopes, IReadOnlyList<Scope> rootCandidates)
            {
                QueryScopes = queryScopes;
                RootCandidates = rootCandidates;
            }

            public IReadOnlyList<Scope> QueryScopes { get; }

            public IReadOnlyList<Scope> RootCandidates { get; }
        }
    }
}
