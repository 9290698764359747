/*
 * Finds items whose name contains the query text by running a LIKE query directly against the
 * Items table over ADO.NET. The matching IDs are then loaded through the Sitecore database API,
 * narrowed by optional template and root filters, and scored. The "master" connection string is
 * looked up once, in the constructor, by reflection; when it cannot be found, CanHandle declines
 * every query. Exceptions are logged, and any results collected before the failure are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Ixrovik.Search.Providers
{
    /// <summary>
    /// Name search provider using direct SQL on Sitecore Items table
    /// </summary>
    public class SqlNameSearchProvider : ISearchProvider
    {
        private readonly ITraceLog _traceLog;
        private readonly string _connectionString;

        public SqlNameSearchProvider(ITraceLog traceLog)
        {
            _traceLog = traceLog;
            // Resolved once per instance; a null value here disables the provider through
            // CanHandle.
            _connectionString = GetConnectionString();
        }

        public string Name => "sql-name";
        public int Priority => 10;

        /// <summary>
        /// Queries shorter than three characters after trimming are declined.
        /// </summary>
        public static int MinQueryLength => 3;

        public bool CanHandle(SearchContext context)
        {
            var query = (context.Query ?? string.Empty).Trim();
            if (query.Length < MinQueryLength) return false;
            // Queries starting with "/" look like paths and are declined.
            if (query.StartsWith("/")) return false;
            if (string.IsNullOrWhiteSpace(_connectionString)) return false;
            return true;
        }

        public async Task<IList<SearchResult>> SearchAsync(SearchContext context)
        {
            var results = new List<SearchResult>();
            try
            {
                // The IDs always come from the "master" connection string, while the items are
                // loaded from the context database, or from master if none is given.
                var db = context.Database ?? Sitecore.Data.Database.GetDatabase("master");
                var query = (context.Query ?? string.Empty).Trim();

                // Overfetch to allow post-filtering
                var fetchLimit = Math.Max(context.MaxResults * 5, 100);

                var ids = new List<Guid>();
                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand("SELECT TOP (@N) [ID] FROM [Items] WITH (NOLOCK) WHERE [Name] LIKE @Like ORDER BY [Name]", conn))
                {
                    // Overfetch leaves room for the filters below; MaxResults 10 gives max(50,
                    // 100) = 100 rows, and MaxResults 40 gives 200.
                    cmd.Parameters.Add(new SqlParameter("@N", SqlDbType.Int) { Value = fetchLimit });
                    // The query is wrapped as %query% for a contains match; any % or _ characters
                    // inside the query act as LIKE wildcards.
                    cmd.Parameters.Add(new SqlParameter("@Like", SqlDbType.NVarChar, 255) { Value = "%" + query + "%" });
                    await conn.OpenAsync();
                    using (var rdr = await cmd.ExecuteReaderAsync())
                    {
                        while (await rdr.ReadAsync())
                        {
                            ids.Add(rdr.GetGuid(0));
                        }
                    }
                }

                // Resolve items and apply optional context filters
                IEnumerable<Item> candidates = ids
                    .Select(id => db.GetItem(new ID(id)))
                    .Where(it => it != null);

                if (context.TemplateIds != null && context.TemplateIds.Count > 0)
                {
                    // Keeps only items whose template ID is in the requested set.
                    candidates = candidates.Where(it => context.TemplateIds.Contains(it.TemplateID.Guid));
                }

                if (context.RootItems != null && context.RootItems.Count > 0)
                {
                    // An item passes if it is one of the roots or a descendant of any of them.
                    candidates = candidates.Where(it => context.RootItems.Any(r => it.ID == r.ID || it.Axes?.IsDescendantOf(r) == true));
                }

                // The list is not cut to MaxResults here; it keeps every candidate that passes the
                // filters.
                var candidateList = candidates.ToList();
                for (int i = 0; i < candidateList.Count; i++)
                {
                    var item = candidateList[i];
                    // Scores follow post-filter position in SQL name order. For example, the first
                    // candidate scores 1000, or 1500 if its name equals the query exactly; a third
                    // candidate that starts with the query scores 998 + 250 = 1248.
                    var score = 1000f - i; // preserve SQL order
                    if (item.Name.Equals(query, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 500f;
                    }
                    else if (item.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                    {
                        score += 250f;
                    }

                    results.Add(new SearchResult
                    {
                        Item = item,
                        ItemId = item.ID.Guid,
                        Score = score,
                        SourceProvider = Name
                    });
                }

                _traceLog.Debug<SqlNameSearchProvider>($"SQL name search returned {results.Count} results for query: {query}");
            }
            catch (Exception ex)
            {
                _traceLog.Error<SqlNameSearchProvider>("SQL name search failed: " + ex.Message);
            }

            return results;
        }

        private static string GetConnectionString()
        {
            try
            {
                // Calls Sitecore.Configuration.Settings.GetConnectionString(string) by reflection;
                // a missing type, a missing method or any exception yields null.
                var settingsType = Type.GetType("Sitecore.Configuration.Settings, Sitecore.Kernel", throwOnError: false);
                if (settingsType == null) return null;
                var method = settingsType.GetMethod("GetConnectionString", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                if (method == null) return null;
                return method.Invoke(null, new object[] { "master" }) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
