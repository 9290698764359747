/*
 * Keeps, per agent id, the most recent request payload and response text in two process-wide
 * concurrent maps. Each store call overwrites the previous value, and each read returns the latest
 * value or null. Every method ignores Guid.Empty, and an agent's entries stay until Clear removes
 * both of them.
 */
using System;
using System.Collections.Concurrent;

namespace Ixrovik.Ai
{
    public static class PayloadDebugStore
    {
        private static readonly ConcurrentDictionary<Guid, string> _payloads =
            new ConcurrentDictionary<Guid, string>();
        private static readonly ConcurrentDictionary<Guid, string> _responses =
            new ConcurrentDictionary<Guid, string>();

        public static void Store( Guid agentId, string payloadJson )
        {
            if( agentId == Guid.Empty ) { return; }
            // Empty text is dropped rather than stored, so a blank payload leaves the previous one
            // readable.
            if( string.IsNullOrEmpty( payloadJson ) ) { return; }
            _payloads.AddOrUpdate( agentId, payloadJson, ( key, oldValue ) => payloadJson );
        }

        public static string GetLastPayload( Guid agentId )
        {
            if( agentId == Guid.Empty ) { return null; }
            _payloads.TryGetValue( agentId, out string value );
            return value;
        }

        public static void StoreResponse( Guid agentId, string responseText )
        {
            if( agentId == Guid.Empty ) { return; }
            if( string.IsNullOrEmpty( responseText ) ) { return; }
            _responses.AddOrUpdate( agentId, responseText, ( key, oldValue ) => responseText );
        }

        public static string GetLastResponse( Guid agentId )
        {
            if( agentId == Guid.Empty ) { return null; }
            _responses.TryGetValue( agentId, out string value );
            return value;
        }

        public static void Clear( Guid agentId )
        {
            if( agentId == Guid.Empty ) { return; }
            _payloads.TryRemove( agentId, out _ );
            _responses.TryRemove( agentId, out _ );
        }
    }
}
