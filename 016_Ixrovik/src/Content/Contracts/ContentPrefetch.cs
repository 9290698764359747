using System;
using System.Collections.Generic;
using System.Diagnostics;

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
