using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.AiSearch;
using Ixrovik.DependencyInjection;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Decides whether a store indexes into the embedding store, given the registered
    /// store exclusions.
    /// </summary>
    public static class EmbeddingIndexScope
    {
        /// <summary>
        /// Whether <paramref name="storeId"/> indexes, given the registered
        /// <paramref name="exclusions"/>. A store id no exclusion names indexes like any
        /// other.
        /// </summary>
        public static bool Indexes(string storeId, IEnumerable<IEmbeddingStoreExclusion> exclusions)
        {
            // A blank or whitespace store id never indexes, whatever the exclusions say.
            if (string.IsNullOrWhiteSpace(storeId)) return false;
            foreach (var exclusion in exclusions ?? Enumerable.Empty<IEmbeddingStoreExclusion>())
            {
                try
                {
                    // The first exclusion that claims the store wins; null entries are skipped.
                    if (exclusion != null && exclusion.Excludes(storeId)) return false;
                }
                catch (Exception)
                {
                    // A faulting exclusion reads as "no opinion".
                }
            }
            // Reached when no exclusion claimed the store, including an empty or null exclusion
            // list.
            return true;
        }

        /// <summary>The registered store exclusions, in registration order.</summary>
        public static IReadOnlyList<IEmbeddingStoreExclusion> Registered()
        {
            var provider = ServiceLocator.ServiceProvider;
            // Without a service provider there are no exclusions, so every non-blank store
            // indexes.
            if (provider == null) return Array.Empty<IEmbeddingStoreExclusion>();
            return provider.GetServices<IEmbeddingStoreExclusion>().ToList();
        }
    }
}
