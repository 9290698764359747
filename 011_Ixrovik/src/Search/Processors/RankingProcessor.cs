/*
 * Re-sorts results by their own score plus a boost for how closely the item's name, or its type's
 * title field, matches the trimmed query. Title field names are looked up once per store and type
 * key within a call, and their values are then read for each result. The boost is the larger of
 * the name and title boosts, never their sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;

namespace Ixrovik.Search.Processors
{
    /// <summary>
    /// Applies a deterministic ranking boost (exact > prefix > contains) and re-sorts.
    /// </summary>
    public class RankingProcessor : ISearchResultProcessor
    {
        /// <summary>
        /// Each tier is far above the next, so a stronger match tier normally outranks a weaker one
        /// whatever the base scores are.
        /// </summary>
        private const float ExactMatchBoost = 10000f;
        private const float StartsWithBoost = 5000f;
        private const float ContainsBoost = 2000f;

        public string Name => "ranking";

        public int Priority => 20;

        public Task<IList<SearchResult>> ProcessAsync(IList<SearchResult> results, SearchContext context)
        {
            if (results == null || results.Count == 0)
            {
                return Task.FromResult(results);
            }

            string query = (context?.Query ?? string.Empty).Trim();
            SearchStoreReads reads = context?.Reads ?? SearchStoreReads.Registry;
            // This cache lives for one call only and holds null answers too, so a type with no
            // title field is not looked up twice.
            var titleFields = new Dictionary<(string Store, string TypeKey), string>();
            var ranked = results
                .OrderByDescending(r => r.Score + TitleOrNameMatchBoost(r, query, reads, titleFields))
                .ToList();

            return Task.FromResult<IList<SearchResult>>(ranked);
        }

        private float TitleOrNameMatchBoost(SearchResult result, string query, SearchStoreReads reads,
            IDictionary<(string, string), string> titleFields)
        {
            // A blank query gives no boost, so the order then follows Score alone.
            if (result?.Item == null || string.IsNullOrWhiteSpace(query))
            {
                return 0f;
            }

            float nameBoost = FieldBoost(result.Item.Name, query);
            string field = TitleFieldOf(result.Item, reads, titleFields);
            if (field == null)
            {
                return nameBoost;
            }

            // The title value is read for the item's exact version and locale, not just its id.
            float titleBoost = FieldBoost(reads.FieldValueOf(result.Item.StoreId, result.Item.ItemId, result.Item.Locale, result.Item.Version, field), query);
            return Math.Max(nameBoost, titleBoost);
        }

        private static string TitleFieldOf(ContractRow row, SearchStoreReads reads, IDictionary<(string, string), string> titleFields)
        {
            string typeKey = row.Stub?.Schema?.TypeKey;
            if (string.IsNullOrEmpty(row.StoreId) || string.IsNullOrEmpty(typeKey))
            {
                return null;
            }

            var key = (row.StoreId, typeKey);
            if (!titleFields.TryGetValue(key, out string field))
            {
                // Only a missing key triggers a lookup, so a cached null is reused and never
                // fetched again.
                titleFields[key] = field = reads.FieldPlaying(row.StoreId, typeKey, ContentFieldRole.Title);
            }

            return field;
        }

        private static float FieldBoost(string value, string query)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0f;
            }

            // The query is already trimmed by ProcessAsync, so both sides are compared without
            // outer spaces and ignoring case.
            value = value.Trim();
            if (value.Equals(query, StringComparison.OrdinalIgnoreCase))
            {
                return ExactMatchBoost;
            }

            // Checked after equality, so an exact match never falls to the prefix tier.
            if (value.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            {
                return StartsWithBoost;
            }

            if (value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ContainsBoost;
            }

            return 0f;
        }
    }
}
