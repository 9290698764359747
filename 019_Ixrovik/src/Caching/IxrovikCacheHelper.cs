using System;
using System.Runtime.Caching;

namespace Ixrovik.Caching
{
    public static partial class IxrovikCacheHelper
    {
        // Shared cache instance backed by a dedicated, named MemoryCache.
        // Thread-safe singleton pattern for shared cache access across all AI services.
        private static readonly Lazy<MemoryCache> _cache =
            new Lazy<MemoryCache>(() => new MemoryCache(IXROVIK_CACHE_NAME));
        
        /// <summary>
        /// In-memory serialized JSON representations of all stored object collections.
        /// </summary>
        public static MemoryCache Cache => _cache.Value;

        public const string IXROVIK_CACHE_NAME = "ixrovik_agent_cache";
        
        // Skill resolution cache key names.
        // Global prefix so that cache clear events (fired globally on any item save in master)
        // can flush all per-agent skill resolution entries.
        public static string DeleteSkilledCacheKey(Guid agentId, string skillIdsCsv)
        {
            return $"Ixrovik_SkilledResult_{agentId}_{skillIdsCsv}";
        }
        
        /// <summary>
        /// Cache prefix for skilled results to enable bulk deletion.
        /// </summary>
        public static string SkilledCachePrefix(Guid agentId)
        {
            return $"Ixrovik_SkilledResult_{agentId}_";
        }
    }
}
