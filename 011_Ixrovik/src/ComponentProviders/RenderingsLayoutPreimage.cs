/*
 * Packs a store's layout preimage and a map of captured rendering layouts into one string, and
 * reads either part back. Wrapped payloads start with a fixed prefix followed by JSON; a payload
 * without it counts as a bare store preimage with no renderings, so callers may pass either form.
 */
using Newtonsoft.Json;
using Ixrovik.Content;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.ComponentProviders
{
    /// <summary>A store layout preimage wrapped together with captured rendering layouts.</summary>
    internal static class RenderingsLayoutPreimage
    {
        /// <summary>
        /// Marks wrapped payloads and is compared ordinally.
        /// </summary>
        private const string Prefix = "rndput1.";

        /// <summary>
        /// For example, Wrap("p", an empty map) yields the prefix followed by JSON with Store "p"
        /// and an empty Renderings object.
        /// </summary>
        public static string Wrap(string storePreimage, IReadOnlyDictionary<Guid, string> renderings)
            => Prefix + JsonConvert.SerializeObject(new Wire { Store = storePreimage, Renderings = renderings.ToDictionary(pair => pair.Key, pair => pair.Value) });

        /// <summary>Returns the wrapped payload's store layer; unwrapped payloads remain the store layer.</summary>
        public static string StorePreimage(string payload) => Read(payload)?.Store ?? payload;

        /// <summary>
        /// Returns an empty map when the payload is unwrapped or its renderings are absent.
        /// </summary>
        public static IReadOnlyDictionary<Guid, string> Renderings(string payload) => Read(payload)?.Renderings ?? new Dictionary<Guid, string>();

        private static Wire? Read(string payload)
        {
            // Null or unprefixed input is not an error; it means an unwrapped payload.
            if (payload == null || !payload.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            Wire? wire;
            try { wire = JsonConvert.DeserializeObject<Wire>(payload.Substring(Prefix.Length)); }
            catch (JsonException ex) { throw new ContentWriteUnavailableException("The captured layout preimage is unreadable.", ex); }
            // Parsed JSON without a non-blank store layer is still treated as unreadable.
            if (wire == null || string.IsNullOrWhiteSpace(wire.Store)) throw new ContentWriteUnavailableException("The captured layout preimage is unreadable.");
            return wire;
        }

        private sealed class Wire
        {
            public string? Store { get; set; }
            public Dictionary<Guid, string>? Renderings { get; set; }
        }
    }
}
