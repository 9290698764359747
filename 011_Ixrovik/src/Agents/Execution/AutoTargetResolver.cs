/*
 * Turns the on-demand targets in an invocation's arguments into "store|{guid}" strings, or
 * "missing:" markers when a target can't be found, and later reports which resolved targets no
 * longer exist. Resolve sends each candidate through ResolveOne, which uses StoreIdOf for the
 * store part, and TrySplit reads that format back for DeletedTargets. Lookups run inside
 * SystemContentScope, and read failures become "missing" or "not deleted" instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Ai;
using Ixrovik.Security;
using Ixrovik.Settings;
using Ixrovik.Utils;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// What each of an invocation's on-demand targets refers to.
    /// </summary>
    public static class AutoTargetResolver
    {
        public const string MissingPrefix = "missing:";
        public const char StoreSeparator = '|';

        public static IReadOnlyList<string> Resolve(string arguments)
        {
            // Arguments that fail to parse give an empty list. Otherwise the result has one entry
            // per candidate, in candidate order.
            if (!AutoActionFingerprint.TryParseArguments(arguments, out var args, out _)) return Array.Empty<string>();

            var candidates = AutoTargetCandidates.ExtractScoped(args);
            if (candidates.Count == 0) return Array.Empty<string>();

            var result = new List<string>(candidates.Count);
            using (SystemContentScope.Enter())
            {
                foreach (var candidate in candidates) result.Add(ResolveOne(candidate));
            }
            return result;
        }

        public static string DescribeConfiguration(AgentToolConfig toolConfig)
        {
            if (toolConfig == null) return string.Empty;

            using var sha = System.Security.Cryptography.SHA256.Create();
            // The whole serialized configuration is hashed, so a change to any serialized setting
            // changes the suffix while the braced Id prefix stays the same.
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(toolConfig)));
            return ContentIdFormat.Braced(toolConfig.Id.Value) + "@" + BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }

        public static IReadOnlyList<string> DeletedTargets(IEnumerable<string> boundTargetIds)
        {
            var deleted = new List<string>();
            using (SystemContentScope.Enter())
            {
                foreach (var boundTargetId in boundTargetIds ?? Enumerable.Empty<string>())
                {
                    // Missing markers and strings not in store|guid form are skipped, as are
                    // stores without a Browse backend, so none of them is ever reported as
                    // deleted.
                    if (!TrySplit(boundTargetId, out var storeId, out var itemId)) continue;

                    var browse = ContractAgentReads.ReadBackend(storeId)?.Browse;
                    if (browse == null) continue;

                    try
                    {
                        // A null result from LocalesOf is what marks the item as gone.
                        if (browse.LocalesOf(storeId, itemId) == null) deleted.Add(boundTargetId);
                    }
                    catch (Exception)
                    {
                        // Do not manufacture a deletion from a failed read.
                    }
                }
            }
            return deleted;
        }

        public static bool TrySplit(string target, out string storeId, out Guid itemId)
        {
            storeId = null;
            itemId = Guid.Empty;
            if (string.IsNullOrEmpty(target) || target.StartsWith(MissingPrefix, StringComparison.Ordinal)) return false;

            // The last separator is used, so a store id containing '|' stays whole. A separator at
            // position 0, meaning an empty store id, is rejected.
            int separator = target.LastIndexOf(StoreSeparator);
            if (separator <= 0 || !Guid.TryParse(target.Substring(separator + 1), out itemId)) return false;

            storeId = target.Substring(0, separator);
            return true;
        }

        private static string ResolveOne(AutoTargetCandidate candidate)
        {
            string storeId = StoreIdOf(candidate.Store);
            string prefix = storeId == null ? string.Empty : storeId + StoreSeparator;

            // A GUID reference is taken as it is, without a lookup. When there is no store, the
            // result is only the braced GUID, which has no separator for TrySplit to find.
            if (Guid.TryParse(candidate.Reference, out var itemId)) return prefix + ContentIdFormat.Braced(itemId);

            AgentItemRow item;
            try
            {
                item = storeId == null ? null : ContractAgentReads.ItemByIdOrPath(storeId, candidate.Reference);
            }
            catch (Exception)
            {
                item = null;
            }

            // Example: store "Docs" unknown to StoreIdNamed and reference "Guide.MD" not found
            // gives "missing:Docs|guide.md". A found item's own StoreId takes precedence over the
            // resolved one.
            return item == null ? MissingPrefix + prefix + candidate.Reference.ToLowerInvariant() : (item.StoreId ?? storeId) + StoreSeparator + ContentIdFormat.Braced(item.Id);
        }

        private static string StoreIdOf(string store)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(store)) return null;
                // A name that matches no store is used as the store id itself.
                return ContractAgentReads.StoreIdNamed(store) ?? store;
            }
            catch (Exception)
            {
                return string.IsNullOrWhiteSpace(store) ? null : store;
            }
        }
    }
}
