/*
 * Keeps the latest outbound payload JSON and the latest response text for each agent GUID, in two
 * separate thread-safe dictionaries. Each store call replaces whatever was held for that agent,
 * and Clear drops both entries. Calls with Guid.Empty are ignored, and reads with it return null.
 */
using System;
using System.Collections.Concurrent;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Stores the most recent outbound agent payload and response per agent ID so they can be read for debugging.
    /// </summary>
    public static class PayloadDebugStore
    {
        private static readonly ConcurrentDictionary<Guid, string> _payloads = new ConcurrentDictionary<Guid, string>();
        private static readonly ConcurrentDictionary<Guid, string> _responses = new ConcurrentDictionary<Guid, string>();

        public static void Store(Guid agentId, string payloadJson)
        {
            // Null or empty input returns early, so the previously stored payload stays readable
            // instead of being wiped.
            if (agentId == Guid.Empty) return;
            if (string.IsNullOrEmpty(payloadJson)) return;
            // The update delegate ignores the old value, so the latest call always wins.
            _payloads.AddOrUpdate(agentId, payloadJson, (key, oldValue) => payloadJson);
        }

        public static string GetLastPayload(Guid agentId)
        {
            if (agentId == Guid.Empty) return null;
            // On a miss, TryGetValue leaves value at null, which is what the caller receives.
            _payloads.TryGetValue(agentId, out var value);
            return value;
        }

        public static void StoreResponse(Guid agentId, string responseText)
        {
            if (agentId == Guid.Empty) return;
            if (string.IsNullOrEmpty(responseText)) return;
            _responses.AddOrUpdate(agentId, responseText, (key, oldValue) => responseText);
        }

        public static string GetLastResponse(Guid agentId)
        {
            if (agentId == Guid.Empty) return null;
            _responses.TryGetValue(agentId, out var value);
            return value;
        }

        public static void Clear(Guid agentId)
        {
            if (agentId == Guid.Empty) return;
            // Each removal is independent, and a missing key is a no-op.
            _payloads.TryRemove(agentId, out _);
            _responses.TryRemove(agentId, out _);
        }
    }
}
