/*
 * Works out, for each tree row, how many open and resolved comments and pending and applied
 * suggestions sit on the item itself and on items reached through collection membership, and
 * reports a severity, tooltip and actionable count per row. GetIndicatorsAsync gets one
 * FeedbackCounts per distinct scope key from GetFeedbackCountsAsync, which picks the scopes to
 * count and passes them to CountScopesAsync. Scopes in stores without comment threads are counted
 * by one SQL aggregate. Admitted scopes in thread stores get their suggestions from that aggregate
 * and their comments from a row query that checks each comment's visibility. Rows whose main item
 * is the requested item count as direct, and all others count as subitem activity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.TreeIndicators.Providers
{
    /// <summary>
    /// Indicator provider that surfaces the page's consolidated feedback state.
    /// It covers open and resolved comments and pending and applied suggestions,
    /// so editors can see at a glance whether a page has unfinished work.
    ///
    /// Comments and suggested edits are read directly from the review tables,
    /// matched against the item's own scope or against its expanded collection
    /// members. A tooltip summarises the breakdown, including activity on subitems.
    /// </summary>
    public class FeedbackIndicatorProvider : IIndicatorProvider
    {
        /// <summary>
        /// Read by Id, Label, Icon and Priority, but set only by the internal constructor, so those
        /// members are for instances made through Create.
        /// </summary>
        private readonly Settings.TreeIndicatorConfig _config;
        /// <summary>
        /// A null or empty value makes GetIndicatorsAsync return without reporting anything.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// GetFeedbackCountsAsync throws when this is null, so counting needs an instance built
        /// with a membership service.
        /// </summary>
        private readonly Services.CollectionMembershipService _membership;

        /// <summary>Parameterless constructor for registry instantiation.</summary>
        public FeedbackIndicatorProvider(
            Services.CollectionMembershipService membership = null)
        {
            // Only the connection string and membership service are set here, and the
            // configuration stays null.
            _connectionString = ServicesConfigurator.GetConnectionString();
            _membership = membership;
        }

        /// <summary>
        /// Used by Create, which gives each configured instance the connection string and
        /// membership service of the instance it was called on.
        /// </summary>
        internal FeedbackIndicatorProvider(
            Settings.TreeIndicatorConfig config,
            string connectionString,
            Services.CollectionMembershipService membership)
        {
            // A null configuration is rejected here, so instances built this way can always serve
            // Id, Label, Icon and Priority.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _connectionString = connectionString;
            _membership = membership;
        }

        public string ProviderType => "feedback";

        public IIndicatorProvider Create(Settings.TreeIndicatorConfig config)
        {
            return new FeedbackIndicatorProvider(
                config,
                _connectionString,
                _membership);
        }

        /// <summary>
        /// Key "Open Review" gives the id "open-review", because the key is lowercased and each
        /// space becomes a hyphen.
        /// </summary>
        public string Id => _config.Key.ToLowerInvariant().Replace(" ", "-");

        /// <summary>
        /// When the configured label is null or empty, the fixed label "Comments &amp; Suggestions"
        /// is used instead.
        /// </summary>
        public string Label => string.IsNullOrEmpty(_config.Label) ? "Comments & Suggestions" : _config.Label;

        public string Icon => string.IsNullOrEmpty(_config.Icon) ? "message-square" : _config.Icon;

        public int Priority => _config.Priority;

        /// <summary>
        /// Materialises the rows once, counts them all before any callback, and then awaits
        /// onResult in row order only for rows with some feedback. Rows with none get no callback
        /// at all.
        /// </summary>
        public async Task GetIndicatorsAsync(
            IEnumerable<Operations.ContractRow> items,
            string languageName,
            Func<IndicatorItemResult, Task> onResult,
            IndicatorContext context = null)
        {
            var itemList = items.ToList();
            // With no rows or no connection string, nothing is reported and the database is not
            // touched.
            if (itemList.Count == 0 || string.IsNullOrEmpty(_connectionString))
            {
                return;
            }

            var feedbackCounts = await GetFeedbackCountsAsync(itemList, languageName);

            foreach (var item in itemList)
            {
                var scope = Scope(item);
                // Looks counts up under the same key GetFeedbackCountsAsync stored them under, so
                // rows sharing a scope share one set of counts. A missing key leaves counts null,
                // and that row is skipped.
                feedbackCounts.TryGetValue(Ixrovik.Reviews.CommentCountKey.For(scope), out var counts);

                if (counts != null && counts.HasAny)
                {
                    var sections = new List<string>();
                    // Example: 2 pending suggestions and 1 open comment on the item give "2
                    // pending suggestions, 1 open comment". Zero counts are left out, and a count
                    // of 1 stays singular.
                    if (counts.HasDirect)
                    {
                        var direct = new List<string>();
                        if (counts.DirectPendingSuggestions > 0)
                            direct.Add($"{counts.DirectPendingSuggestions} pending suggestion{(counts.DirectPendingSuggestions > 1 ? "s" : "")}");
                        if (counts.DirectAppliedSuggestions > 0)
                            direct.Add($"{counts.DirectAppliedSuggestions} applied");
                        if (counts.DirectOpenComments > 0)
                            direct.Add($"{counts.DirectOpenComments} open comment{(counts.DirectOpenComments > 1 ? "s" : "")}");
                        if (counts.DirectResolvedComments > 0)
                            direct.Add($"{counts.DirectResolvedComments} resolved");
                        sections.Add(string.Join(", ", direct));
                    }
                    if (counts.HasDescendants)
                    {
                        var descendant = new List<string>();
                        if (counts.DescendantPendingSuggestions > 0)
                            descendant.Add($"{counts.DescendantPendingSuggestions} pending suggestion{(counts.DescendantPendingSuggestions > 1 ? "s" : "")}");
                        if (counts.DescendantAppliedSuggestions > 0)
                            descendant.Add($"{counts.DescendantAppliedSuggestions} applied");
                        if (counts.DescendantOpenComments > 0)
                            descendant.Add($"{counts.DescendantOpenComments} open comment{(counts.DescendantOpenComments > 1 ? "s" : "")}");
                        if (counts.DescendantResolvedComments > 0)
                            descendant.Add($"{counts.DescendantResolvedComments} resolved");
                        // The subitem section carries a "Subitems: " prefix and is joined to the
                        // direct section with " · ", e.g. "1 applied · Subitems: 3 open comments".
                        sections.Add("Subitems: " + string.Join(", ", descendant));
                    }
                    var tooltip = string.Join(" · ", sections);

                    string severity;
                    // Pending suggestions anywhere give "warning". Direct open comments give
                    // "info", and open comments only on subitems give "neutral". If only resolved
                    // comments or applied suggestions remain, the result is "success".
                    if (counts.DirectPendingSuggestions > 0) severity = "warning";
                    else if (counts.DescendantPendingSuggestions > 0) severity = "warning";
                    else if (counts.DirectOpenComments > 0) severity = "info";
                    else if (counts.DescendantOpenComments > 0) severity = "neutral";
                    else severity = "success";

                    // Resolved comments and applied suggestions are left out, e.g. 2 open comments
                    // plus 1 pending suggestion gives 3. A total of 0 sends a null count, so rows
                    // with only finished feedback show no number.
                    int totalActionable = counts.TotalOpenComments + counts.TotalPendingSuggestions;

                    await onResult(new IndicatorItemResult
                    {
                        ItemId = item.ItemId,
                        Severity = severity,
                        Tooltip = tooltip,
                        Count = totalActionable > 0 ? totalActionable : (int?)null
                    });
                }
            }
        }

        /// <summary>
        /// Builds a new scope object on each call, so later changes to one returned scope never
        /// reach another built from the same row.
        /// </summary>
        private static Services.CollectionItem Scope(Operations.ContractRow row) => new()
        {
            Store = row.StoreId, ItemId = row.ItemId,
            Language = row.Locale, ItemVersion = row.Version
        };

        /// <summary>
        /// Returns counts keyed by CommentCountKey, with one entry per distinct item scope among
        /// the rows.
        /// </summary>
        private async Task<Dictionary<string, FeedbackCounts>> GetFeedbackCountsAsync(
            List<Operations.ContractRow> items,
            string languageName)
        {
            var result = new Dictionary<string, FeedbackCounts>(StringComparer.Ordinal);
            // The check runs before any row is looked at, so a missing membership service fails
            // the whole call, even for stores that list in pages.
            if (_membership == null)
            {
                throw new InvalidOperationException(
                    "Feedback subtree indicators require declared collection hierarchy routing.");
            }

            foreach (var item in items)
            {
                var scope = Scope(item);
                // Each row's scope must pass the read-scope check before it is counted, including
                // rows whose key repeats.
                Reviews.CommentsStore.RequireReadScope(
                    scope.Store, scope.ItemId, scope.Language, scope.ItemVersion);
                var key = Reviews.CommentCountKey.For(scope);
                // A repeated key keeps the counts of the first row and skips the query work.
                if (result.ContainsKey(key)) continue;

                var counts = new FeedbackCounts();
                result.Add(key, counts);
                // For stores that list in pages, only the item's own exact scope is counted, so
                // every row that comes back is direct.
                if (Operations.ContractBrowseTree.ListsInPages(scope.Store))
                {
                    await CountScopesAsync(
                        new List<Services.CollectionItem> { Scope(item) }, item.ItemId, counts);
                    continue;
                }

                // Widens the scope to subitems and drops the version, so that membership expansion
                // is not tied to one version.
                scope.IncludeSubitems = true;
                scope.ItemVersion = null;
                var related = await _membership.ExpandMembershipsAsync(
                    new[] { scope }, true);
                var scopes = new List<Services.CollectionItem>();
                foreach (var candidate in related)
                {
                    // The item itself is counted at its exact row coordinates rather than at the
                    // widened scope sent to the expansion.
                    if (candidate.ItemId == item.ItemId)
                    {
                        scopes.Add(Scope(item));
                        continue;
                    }
                    // Other related items are resolved to a current row without a version, and
                    // candidates that resolve to null are dropped from counting.
                    var row = SuggestedEdits.SuggestedEditIdentity.Resolve(
                        candidate.Store, candidate.ItemId,
                        candidate.Language, null);
                    if (row != null) scopes.Add(Scope(row));
                }
                await CountScopesAsync(scopes, item.ItemId, counts);
            }

            return result;
        }

        /// <summary>
        /// Adds into counts the feedback found on the scopes, comparing each row's main item to
        /// itemId to split direct from subitem activity.
        /// </summary>
        private async Task CountScopesAsync(
            List<Services.CollectionItem> scopes,
            Guid itemId,
            FeedbackCounts counts)
        {
            // With no ambient viewer, scopes in thread stores are skipped entirely, and only
            // scopes in other stores are counted.
            var viewer = Security.ContentSubjects.DescribeAmbient();
            var plain = new List<Services.CollectionItem>();
            var admitted = new List<Services.CollectionItem>();
            foreach (var scope in scopes)
            {
                // Scopes in stores that do not offer comment threads skip all viewer checks and
                // get both comments and suggestions from the aggregate.
                if (!Reviews.CommentThreads.Offers(scope.Store))
                {
                    plain.Add(scope);
                    continue;
                }
                if (viewer == null) continue;
                // Scopes without a version are checked as version 0.
                if (Reviews.CommentEntryAdmission.ReaderMayRead(
                        scope.Store, scope.ItemId, scope.Language,
                        scope.ItemVersion ?? 0, viewer.IsAdministrator))
                    admitted.Add(scope);
            }
            // Opens one connection per call, which means one per distinct item counted.
            using var connection = new SqlConnection(_connectionString);
            await connection.OpenAsync();
            if (plain.Count > 0)
            {
                using var command = BuildFeedbackCommand(connection, plain);
                await AddCountsAsync(command, itemId, counts);
            }
            // When no thread-store scope was admitted, no further queries are run.
            if (admitted.Count == 0) return;
            // Comments are left out of this aggregate because they are counted one by one below,
            // so admitted scopes are not counted twice.
            using (var command = BuildFeedbackCommand(connection, admitted, false))
                await AddCountsAsync(command, itemId, counts);
            using var comments = BuildAdmittedCommentsCommand(connection, admitted);
            await AddAdmittedCommentsAsync(comments, itemId, admitted, viewer, counts);
        }

        /// <summary>
        /// Reads the aggregate rows as main item id, kind ("comment" or "suggestion"), state and
        /// count, and adds each count into the direct or subitem totals.
        /// </summary>
        private static async Task AddCountsAsync(
            System.Data.SqlClient.SqlCommand command, Guid itemId,
            FeedbackCounts counts)
        {
            using var result = await command.ExecuteReaderAsync();
            while (await result.ReadAsync())
            {
                bool direct = result.GetGuid(0) == itemId;
                string table = result.GetString(1);
                string state = result.GetString(2);
                int cnt = result.GetInt32(3);

                // Comment rows carry "resolved" or "open", and anything other than "resolved"
                // counts as open.
                if (table == "comment")
                {
                    AddComment(counts, direct, state == "resolved", cnt);
                }
                else if (state == "pending")
                {
                    // Only "pending" and "applied" suggestion states are added, and any other
                    // status the query returns is ignored.
                    if (direct) counts.DirectPendingSuggestions += cnt;
                    else counts.DescendantPendingSuggestions += cnt;
                }
                else if (state == "applied")
                {
                    if (direct) counts.DirectAppliedSuggestions += cnt;
                    else counts.DescendantAppliedSuggestions += cnt;
                }
            }
        }

        /// <summary>
        /// Adds count to one of four comment totals, chosen by whether the comment is resolved and
        /// whether it is direct.
        /// </summary>
        private static void AddComment(
            FeedbackCounts counts, bool direct, bool resolved, int count)
        {
            if (resolved)
            {
                if (direct) counts.DirectResolvedComments += count;
                else counts.DescendantResolvedComments += count;
                return;
            }
            if (direct) counts.DirectOpenComments += count;
            else counts.DescendantOpenComments += count;
        }

        /// <summary>
        /// Buffers every returned comment row first, then decides per comment whether the viewer
        /// may see it, and adds 1 for each visible one.
        /// </summary>
        private static async Task AddAdmittedCommentsAsync(
            System.Data.SqlClient.SqlCommand command, Guid itemId,
            IReadOnlyList<Services.CollectionItem> scopes,
            Security.ContentSubject viewer, FeedbackCounts counts)
        {
            // Caches the write-right result per owner scope key, so each owner is checked at most
            // once per call.
            var writable = new Dictionary<string, bool>(StringComparer.Ordinal);
            var rows = new List<Reviews.Comment>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The column positions read here follow the SELECT list in
                // BuildAdmittedCommentsCommand, so both must change together.
                rows.Add(new()
                {
                    Id = reader.GetGuid(0), MainItemId = reader.GetGuid(1),
                    IsResolved = reader.GetBoolean(2), Residence = reader.GetString(3),
                    NativeState = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Author = reader.GetString(5), TargetKind = reader.GetString(6),
                    TargetStore = reader.GetString(7), ItemId = reader.GetGuid(8),
                    TargetLanguage = reader.GetString(9), TargetVersion = reader.GetInt32(10),
                    MainItemStore = reader.GetString(11), Language = reader.GetString(12),
                    Version = reader.GetInt32(13)
                });
            }
            foreach (var comment in rows)
            {
                bool visible;
                // A native comment is visible when it is confirmed native or was written by the
                // viewer.
                if (Reviews.CommentIdentity.IsNative(comment))
                {
                    visible = Reviews.CommentIdentity.IsConfirmedNative(comment)
                        || Reviews.CommentIdentity.IsAuthor(comment, viewer.UserName);
                }
                else
                {
                    // The query joins only on these scopes, so each row matches a scope by store
                    // and item id. If several scopes share those, the first one is used.
                    var owner = scopes.First(candidate =>
                        candidate.ItemId == comment.MainItemId
                        && string.Equals(candidate.Store, comment.MainItemStore,
                            StringComparison.Ordinal));
                    var key = Reviews.CommentCountKey.For(owner);
                    // Administrators skip the write-right check, and for everyone else the Write
                    // right at the owner scope is looked up once and cached.
                    if (!writable.TryGetValue(key, out var mayWrite))
                        writable[key] = mayWrite = viewer.IsAdministrator
                            || MayAt(owner, Content.Security.ContentAccessRight.Write);
                    // A local comment must pass both the visibility policy, given the viewer's
                    // admin flag, write right and name, and the local-target admission check.
                    visible = Reviews.FeedbackVisibilityPolicy.IsVisible(
                        viewer.IsAdministrator, mayWrite, false,
                        comment.Author, viewer.UserName)
                        && Reviews.CommentsService.LocalTargetAdmitted(
                            comment, viewer.IsAdministrator);
                }
                // Counts the comment as direct only when its main item is the requested item.
                if (visible)
                    AddComment(counts, comment.MainItemId == itemId,
                        comment.IsResolved, 1);
            }
        }

        /// <summary>
        /// Checks the ambient user's right at a scope, passing a missing version as 0.
        /// </summary>
        private static bool MayAt(
            Services.CollectionItem scope,
            Content.Security.ContentAccessRight right)
            => Reviews.CommentsService.AmbientCan(scope.Store, scope.ItemId,
                scope.Language, scope.ItemVersion ?? 0, right);

        /// <summary>
        /// Builds the provider's single portable feedback-count aggregate.
        /// </summary>
        internal static SqlCommand BuildFeedbackCommand(
            SqlConnection connection,
            IReadOnlyList<Services.CollectionItem> scopes,
            bool includeComments = true)
        {
            // Every scope must pass the read-scope check and carry a concrete language (not "*")
            // and version, or an exception is thrown before any SQL is built.
            foreach (var scope in scopes)
            {
                Reviews.CommentsStore.RequireReadScope(
                    scope.Store, scope.ItemId, scope.Language, scope.ItemVersion);
                if (scope.Language == "*" || scope.ItemVersion == null)
                    throw new ArgumentException("Indicators require resolved current coordinates.");
            }
            // Counts distinct comment ids per item and resolved flag at each scope's exact
            // language and version. Comments tied to a suggested edit, with missing target fields,
            // or with target kinds other than content and component are left out. The branch ends
            // in UNION ALL so the suggestion branch follows it.
            string commentBranch = includeComments ? @"
SELECT c.MainItemId, N'comment', CASE WHEN c.IsResolved = 1 THEN N'resolved' ELSE N'open' END, COUNT(DISTINCT c.Id)
FROM Scopes r JOIN [Ixrovik.Comments] c ON c.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = r.ItemId
 AND c.Language = r.Language COLLATE Latin1_General_100_BIN2 AND c.Version = r.ItemVersion
WHERE c.SuggestedEditId IS NULL AND c.TargetStore IS NOT NULL AND c.TargetKind IN (N'content', N'component')
 AND c.TargetLanguage IS NOT NULL AND c.TargetVersion IS NOT NULL
GROUP BY c.MainItemId, c.IsResolved
UNION ALL" : "";
            // Scopes turns the JSON parameter into rows. Store and language are compared under a
            // binary collation, so they must match exactly, case included. Suggestions are grouped
            // by lowercased status, which is the form AddCountsAsync compares against.
            var command = new SqlCommand(
                "WITH Scopes AS (\n" +
                " SELECT * FROM OPENJSON(@Scopes) WITH (Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), ItemVersion int))" +
                commentBranch + @"
SELECT s.MainItemId, N'suggestion', LOWER(s.Status), COUNT(DISTINCT s.Id)
FROM Scopes r JOIN [Ixrovik.SuggestedEdits] s ON s.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND s.MainItemId = r.ItemId
 AND s.MainItemLanguage = r.Language COLLATE Latin1_General_100_BIN2 AND s.MainItemVersion = r.ItemVersion
WHERE s.TargetStore IS NOT NULL AND s.ItemLanguage IS NOT NULL
GROUP BY s.MainItemId, LOWER(s.Status)", connection);
            // Length -1 sends the parameter as nvarchar(max). OPENJSON reads only the Store,
            // ItemId, Language and ItemVersion properties from each serialized scope.
            command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value =
                JsonConvert.SerializeObject(scopes);
            return command;
        }

        /// <summary>
        /// Fetches the comment rows on the given scopes that the caller's reading
        /// rights are checked against: local comments at the scope's exact language
        /// and version, and native comments that are entry-scoped or in the scope's
        /// language. Suggestions are not included.
        /// </summary>
        internal static SqlCommand BuildAdmittedCommentsCommand(
            SqlConnection connection, IReadOnlyList<Services.CollectionItem> scopes)
        {
            // Applies the same scope validation as BuildFeedbackCommand, so both queries accept
            // only fully resolved coordinates.
            foreach (var scope in scopes)
            {
                Reviews.CommentsStore.RequireReadScope(
                    scope.Store, scope.ItemId, scope.Language, scope.ItemVersion);
                if (scope.Language == "*" || scope.ItemVersion == null)
                    throw new ArgumentException("Indicators require resolved current coordinates.");
            }
            // Local comments must match the scope's language and version exactly. Native comments
            // match any version, provided their locale scope is "entry" or their language matches.
            // DISTINCT collapses a comment that matches more than one scope row.
            var command = new SqlCommand(
                "WITH Scopes AS (\n" +
                " SELECT * FROM OPENJSON(@Scopes) WITH (Store nvarchar(450), ItemId uniqueidentifier, Language nvarchar(50), ItemVersion int))" + @"
SELECT DISTINCT c.Id, c.MainItemId, c.IsResolved, c.Residence, c.NativeState, c.Author, c.TargetKind, c.TargetStore, c.ItemId,
       c.TargetLanguage, c.TargetVersion, c.MainItemStore, c.Language, c.Version
FROM Scopes r JOIN [Ixrovik.Comments] c ON c.MainItemStore = r.Store COLLATE Latin1_General_100_BIN2 AND c.MainItemId = r.ItemId
 AND ((c.Residence = N'local' AND c.Language = r.Language COLLATE Latin1_General_100_BIN2 AND c.Version = r.ItemVersion)
   OR (c.Residence = N'native' AND (c.LocaleScope = N'entry' OR c.Language = r.Language COLLATE Latin1_General_100_BIN2)))
WHERE c.SuggestedEditId IS NULL AND c.TargetStore IS NOT NULL AND c.TargetKind IN (N'content', N'component')
 AND c.TargetLanguage IS NOT NULL AND c.TargetVersion IS NOT NULL", connection);
            // Serializes just the four fields that OPENJSON reads.
            command.Parameters.Add("@Scopes", SqlDbType.NVarChar, -1).Value =
                JsonConvert.SerializeObject(scopes.Select(scope => new
                {
                    scope.Store, scope.ItemId, scope.Language, scope.ItemVersion
                }));
            return command;
        }

        /// <summary>
        /// Returns the highest version number above zero, or null. For example, versions [1, 3, 2]
        /// give 3, while [0], an empty list or null give null.
        /// </summary>
        internal static int? GetExistingVersionNumber(
            string databaseName,
            Guid itemId,
            string languageName)
        {
            var versions = Operations.ContractItemReads.VersionNumbersOf(
                databaseName, itemId, languageName);
            if (versions == null || versions.Count == 0)
            {
                return null;
            }
            int maxVersion = versions.Max();
            return maxVersion > 0 ? maxVersion : null;
        }

        /// <summary>
        /// Mutable totals filled in per distinct item: Direct counts feedback whose main item is
        /// the item itself, and Descendant counts the rest.
        /// </summary>
        private sealed class FeedbackCounts
        {
            public int DirectOpenComments { get; set; }
            public int DirectResolvedComments { get; set; }
            public int DirectPendingSuggestions { get; set; }
            public int DirectAppliedSuggestions { get; set; }
            
            public int DescendantOpenComments { get; set; }
            public int DescendantResolvedComments { get; set; }
            public int DescendantPendingSuggestions { get; set; }
            public int DescendantAppliedSuggestions { get; set; }
            
            /// <summary>
            /// Each total is the sum of its direct and subitem counts.
            /// </summary>
            public int TotalOpenComments => DirectOpenComments + DescendantOpenComments;
            public int TotalResolvedComments => DirectResolvedComments + DescendantResolvedComments;
            public int TotalPendingSuggestions => DirectPendingSuggestions + DescendantPendingSuggestions;
            public int TotalAppliedSuggestions => DirectAppliedSuggestions + DescendantAppliedSuggestions;
            
            public bool HasActionable => TotalOpenComments > 0 || TotalPendingSuggestions > 0;
            /// <summary>
            /// Decides whether an item gets a result at all, so an item with only zero counts
            /// reports nothing.
            /// </summary>
            public bool HasAny => TotalOpenComments > 0 || TotalResolvedComments > 0 || TotalPendingSuggestions > 0 || TotalAppliedSuggestions > 0;
            
            public bool HasDirectActionable => DirectOpenComments > 0 || DirectPendingSuggestions > 0;
            public bool HasDirectResolved => DirectResolvedComments > 0 || DirectAppliedSuggestions > 0;
            /// <summary>
            /// Decides whether the tooltip gets a direct section, and HasDescendants does the same
            /// for the "Subitems:" section.
            /// </summary>
            public bool HasDirect => HasDirectActionable || HasDirectResolved;
            
            public bool HasDescendantActionable => DescendantOpenComments > 0 || DescendantPendingSuggestions > 0;
            public bool HasDescendantResolved => DescendantResolvedComments > 0 || DescendantAppliedSuggestions > 0;
            public bool HasDescendants => HasDescendantActionable || HasDescendantResolved;
        }
    }
}
