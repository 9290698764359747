using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Content.Contracts
{
    /// <summary>
    /// The prefetch model: a boundary opens a <see cref="ContentPrefetchScope"/>, the store records what it has
    /// read ahead (<see cref="Hold(string, Guid)"/>), and each later read asks <see cref="RequireHeld"/>. A read the
    /// scope does not hold is a miss: recorded always, thrown in a strict scope. Outside any scope nothing is
    /// recorded and every read passes.
    /// </summary>
    public static class ContentPrefetch
    {
        /// <summary>Whether a root scope opened without an explicit strictness is strict.</summary>
        public static bool StrictByDefault { get; set; }

        /// <summary>Record that the current scope holds the item (and its subtree).</summary>
        public static void Hold(string storeId, Guid itemId) => ContentPrefetchScope.Current?.Hold(storeId, itemId);

        public static void Hold(string storeId, IEnumerable<Guid> itemIds) => ContentPrefetchScope.Current?.Hold(storeId, itemIds);

        /// <summary>
        /// A store read of <paramref name="member"/> on the item: passes when the current scope holds it, after
        /// running the scope's deferred holds for the store once; otherwise records the miss and, in a strict
        /// scope, throws it.
        /// </summary>
        public static void RequireHeld(string storeId, Guid itemId, string member)
        {
            var scope = ContentPrefetchScope.Current;
            if (scope is null || string.IsNullOrWhiteSpace(storeId)) return;
            if (scope.Holds(storeId, itemId)) return;
            if (scope.CompleteDeferred(storeId) && scope.Holds(storeId, itemId)) return;

            var miss = scope.RecordMiss(storeId, itemId, member);
            if (scope.Strict) throw new ContentPrefetchMissException(miss);
        }

        /// <summary>
        /// Warms the references in the current scope, store by store through <paramref name="browseOf"/>: a store
        /// that routes nowhere is skipped, and a store that fails is recorded on the scope and skipped.
        /// </summary>
        public static Task PrefetchAsync(Func<string, IContentBrowse?> browseOf, IEnumerable<ContentRef>? references,
            CancellationToken cancellationToken = default)
            => PrefetchAsync(browseOf, references, null, cancellationToken);

        /// <summary>
        /// As above; <paramref name="itemsOnly"/> are warmed for the item alone, not its subtree.
        /// </summary>
        public static async Task PrefetchAsync(Func<string, IContentBrowse?> browseOf, IEnumerable<ContentRef>? references,
            IEnumerable<ContentRef>? itemsOnly, CancellationToken cancellationToken = default)
        {
            if (browseOf is null) throw new ArgumentNullException(nameof(browseOf));
            var full = (references ?? Enumerable.Empty<ContentRef>()).Where(reference => reference is not null).ToList();
            var light = (itemsOnly ?? Enumerable.Empty<ContentRef>()).Where(reference => reference is not null).ToList();
            foreach (var storeId in full.Concat(light).Select(reference => reference.StoreId).Distinct(StringComparer.Ordinal))
            {
                await PrefetchStoreAsync(browseOf, storeId,
                    full.Where(reference => reference.StoreId == storeId).ToList(),
                    light.Where(reference => reference.StoreId == storeId).ToList(),
                    Array.Empty<ContentRef>(), cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resolves the names promised in the current scope (<see cref="ContentPrefetchScope.Name"/>) and warms them
        /// at their coverage. A name without a store hint is looked for in every registered store; a name without a
        /// locale is read in the store's default locale.
        /// </summary>
        public static async Task PrefetchNamedAsync(IContentStores stores, Func<string, IContentBrowse?> browseOf,
            CancellationToken cancellationToken = default)
        {
            var scope = ContentPrefetchScope.Current;
            if (scope is null || stores is null || browseOf is null) return;

            var byStore = new Dictionary<string, List<(ContentRef Reference, ContentPrefetchCoverage Coverage)>>(StringComparer.Ordinal);
            foreach (var name in scope.Named)
            {
                var storeIds = name.StoreHint is { } hint && !string.IsNullOrWhiteSpace(hint)
                    ? new[] { hint }
                    : stores.Stores.Select(store => store.Id).ToArray();
                foreach (var storeId in storeIds)
                {
                    var locale = name.Locale ?? DefaultLocaleOf(stores, storeId);
                    if (string.IsNullOrWhiteSpace(locale)) continue;
                    var reference = name.NativeId is null
                        ? new ContentRef(storeId, name.ItemId, locale, VersionSelector.Current)
                        : new ContentRef(storeId, name.ItemId, locale, VersionSelector.Current, name.NativeId);
                    if (!byStore.TryGetValue(storeId, out var list)) byStore[storeId] = list = new();
                    list.Add((reference, name.Coverage));
                }
            }

            foreach (var pair in byStore)
            {
                await PrefetchStoreAsync(browseOf, pair.Key,
                    pair.Value.Where(entry => entry.Coverage == ContentPrefetchCoverage.Full).Select(entry => entry.Reference).ToList(),
                    pair.Value.Where(entry => entry.Coverage == ContentPrefetchCoverage.Item).Select(entry => entry.Reference).ToList(),
                    pair.Value.Where(entry => entry.Coverage == ContentPrefetchCoverage.Presence).Select(entry => entry.Reference).ToList(),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        private static async Task PrefetchStoreAsync(Func<string, IContentBrowse?> browseOf, string storeId,
            IReadOnlyCollection<ContentRef> full, IReadOnlyCollection<ContentRef> itemsOnly, IReadOnlyCollection<ContentRef> presenceOnly,
            CancellationToken cancellationToken)
        {
            var scope = ContentPrefetchScope.Current;
            try
            {
                var browse = browseOf(storeId);
                if (browse is null) return;
                await browse.PrefetchAsync(full.Concat(itemsOnly).Concat(presenceOnly).ToList(),
                    itemsOnly.Count == 0 ? null : itemsOnly,
                    presenceOnly.Count == 0 ? null : presenceOnly,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                scope?.RecordFailure(storeId + ": " + e.Message);
                return;
            }

            if (scope is null) return;
            scope.CountPrefetch();
            scope.CompleteDeferred(storeId);
            // The lighter coverage is what the scope holds for these items; a full read supersedes it.
            foreach (var reference in presenceOnly) scope.HeldForPresenceOnly(storeId, reference.ItemId);
            foreach (var reference in itemsOnly) scope.HeldForItselfOnly(storeId, reference.ItemId);
            foreach (var reference in full) scope.HeldCovered(storeId, reference.ItemId);
        }

        private static string? DefaultLocaleOf(IContentStores stores, string storeId)
        {
            try { return stores.Resolve(storeId)?.DefaultLocale; }
            catch (KeyNotFoundException) { return null; }
        }

        /// <summary>A scope was disposed: its misses and failures are reported under its boundary.</summary>
        internal static void Closed(ContentPrefetchScope scope)
        {
            foreach (var miss in scope.Misses)
                Trace.TraceWarning("Prefetch miss: " + miss + (miss.Where is null ? string.Empty : " at " + miss.Where));
            foreach (var failure in scope.Failures)
                Trace.TraceWarning("Prefetch of " + scope.Boundary + " failed: " + failure);
        }
    }
}
