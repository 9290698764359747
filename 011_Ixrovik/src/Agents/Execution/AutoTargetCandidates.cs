using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// Finds the content items a tool call's arguments target, each with the store it is named in.
    /// </summary>
    public static class AutoTargetCandidates
    {
        /// <summary>Argument names that hold one item reference.</summary>
        private static readonly string[] SingleTargetNames =
        {
            "itemId", "itemPath", "parentId", "rootItemId", "mediaItemId", "targetFolderId"
        };

        /// <summary>Argument names that hold a list of item references.</summary>
        private static readonly string[] ListTargetNames = { "itemIds" };

        /// <summary>Argument names whose entries are objects naming their own item and store.</summary>
        private static readonly string[] NestedTargetNames = { "items" };

        /// <summary>
        /// The candidates in argument order, each scoped to the store named on its own object or,
        /// failing that, at the top level. Blank references are skipped; the same store and
        /// reference is listed once.
        /// </summary>
        public static IReadOnlyList<AutoTargetCandidate> ExtractScoped(JObject args)
        {
            var candidates = new List<AutoTargetCandidate>();
            if (args == null) return candidates;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string topStore = StoreOf(args, null);
            Collect(args, topStore, candidates, seen);

            foreach (var name in NestedTargetNames)
            {
                if (Value(args, name) is JArray entries)
                {
                    foreach (var entry in entries)
                    {
                        if (entry is JObject nested)
                        {
                            Collect(nested, StoreOf(nested, topStore), candidates, seen);
                        }
                        else
                        {
                            Add(entry, topStore, candidates, seen);
                        }
                    }
                }
            }

            return candidates;
        }

        private static void Collect(JObject source, string store, List<AutoTargetCandidate> candidates, HashSet<string> seen)
        {
            foreach (var name in SingleTargetNames)
            {
                Add(Value(source, name), store, candidates, seen);
            }

            foreach (var name in ListTargetNames)
            {
                if (Value(source, name) is JArray references)
                {
                    foreach (var reference in references) Add(reference, store, candidates, seen);
                }
            }
        }

        private static void Add(JToken token, string store, List<AutoTargetCandidate> candidates, HashSet<string> seen)
        {
            if (token == null || token.Type is not (JTokenType.String or JTokenType.Guid)) return;

            string reference = token.ToString().Trim();
            if (reference.Length == 0) return;

            if (seen.Add((store ?? string.Empty) + "|" + reference))
            {
                candidates.Add(new AutoTargetCandidate(store, reference));
            }
        }

        private static string StoreOf(JObject source, string fallback)
        {
            var store = Value(source, "store") ?? Value(source, "database");
            return store != null && store.Type == JTokenType.String && !string.IsNullOrWhiteSpace(store.ToString())
                ? store.ToString().Trim()
                : fallback;
        }

        private static JToken Value(JObject source, string name)
        {
            return source.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
