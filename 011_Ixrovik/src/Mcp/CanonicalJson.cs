/*
 * Produces a stable text form of JSON by parsing it and rebuilding every object with its
 * properties in ordinal name order. Two documents that differ only in key order or whitespace
 * therefore yield the same string, and the digest and equivalence helpers hash or compare that
 * string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Security;
using System;
using System.Linq;

namespace Ixrovik.Mcp
{
    public static class CanonicalJson
    {
        /// <summary>
        /// Dates stay as their original strings and floating-point numbers parse as decimal, so
        /// values are not rewritten into another date or number form before output.
        /// </summary>
        private static readonly JsonSerializerSettings ParseSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        public static string Canonicalize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "{}";
            JToken parsed;
            try
            {
                parsed = JsonConvert.DeserializeObject<JToken>(json, ParseSettings);
            }
            catch (JsonException)
            {
                return json;
            }
            return Canonicalize(parsed);
        }

        public static string Canonicalize(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return "{}";
            return Sort(token).ToString(Formatting.None);
        }

        public static string Digest(string json)
        {
            return SignedTokenHelper.Sha256Hex(Canonicalize(json));
        }

        public static string Digest(JToken token)
        {
            return SignedTokenHelper.Sha256Hex(Canonicalize(token));
        }

        public static bool AreEquivalent(string left, string right)
        {
            // Blank input, the literal null and {} all canonicalize to "{}" and so compare equal,
            // while text that fails to parse is compared exactly as given.
            return string.Equals(Canonicalize(left), Canonicalize(right), StringComparison.Ordinal);
        }

        private static JToken Sort(JToken token)
        {
            var jobject = token as JObject;
            if (jobject != null)
            {
                var sorted = new JObject();
                // Example: {"b":1,"a":[{"d":2,"c":3}]} becomes {"a":[{"c":3,"d":2}],"b":1}, and
                // array elements keep their order.
                foreach (var property in jobject.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                    sorted.Add(property.Name, Sort(property.Value));
                return sorted;
            }

            var array = token as JArray;
            if (array != null)
                return new JArray(array.Select(Sort));

            return token.DeepClone();
        }
    }
}
