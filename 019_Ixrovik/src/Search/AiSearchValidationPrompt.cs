/*
 * Serializes a search query and its candidates into a compact JSON request for a relevance check,
 * and reads back which candidate ids the reply approves. TryParseApprovedIds accepts several reply
 * shapes and routes them through two helpers that fill one case-insensitive set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Search
{
    public class AiSearchValidationCandidate
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("templateName")]
        public string TemplateName { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class AiSearchValidationRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("candidates")]
        public List<AiSearchValidationCandidate> Candidates { get; set; } = new List<AiSearchValidationCandidate>();
    }

    public static class AiSearchValidationJson
    {
        /// <summary>
        /// A null query becomes "" and null candidates an empty list, so both keys are always
        /// written, e.g. {"query":"","candidates":[]}.
        /// </summary>
        public static string BuildRequestPayload(string query, IEnumerable<AiSearchValidationCandidate> candidates)
        {
            var payload = new AiSearchValidationRequest
            {
                Query = query ?? string.Empty,
                Candidates = (candidates ?? Enumerable.Empty<AiSearchValidationCandidate>()).ToList()
            };

            return JsonConvert.SerializeObject(payload, Formatting.None);
        }

        public static bool TryParseApprovedIds(string json, out HashSet<string> approvedIds)
        {
            // The set is created before any check, so callers get a non-null set even when false
            // is returned; ids ignore case, so "A1" and "a1" count once.
            approvedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                var token = JToken.Parse(json);
                // A bare array such as ["a","b"] is read directly as the approved ids.
                if (token.Type == JTokenType.Array)
                {
                    AddIdsFromArray((JArray)token, approvedIds);
                    return true;
                }

                if (token.Type != JTokenType.Object)
                {
                    return false;
                }

                var obj = (JObject)token;
                // Keys are tried as approvedIds, then results, then candidates; the first holding
                // an array ends the search even if it yields nothing, so
                // {"approvedIds":[],"results":[{"id":"x","approved":true}]} returns true with an
                // empty set.
                if (TryAddStringArray(obj["approvedIds"], approvedIds))
                {
                    return true;
                }

                if (TryAddApprovedObjectArray(obj["results"], approvedIds))
                {
                    return true;
                }

                if (TryAddApprovedObjectArray(obj["candidates"], approvedIds))
                {
                    return true;
                }

                return false;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static void AddIdsFromArray(JArray array, HashSet<string> approvedIds)
        {
            foreach (var item in array)
            {
                // Non-string items are skipped, and only non-blank strings become ids.
                if (item == null || item.Type != JTokenType.String)
                {
                    continue;
                }

                var id = item.Value<string>();
                if (!string.IsNullOrWhiteSpace(id))
                {
                    approvedIds.Add(id);
                }
            }
        }

        /// <summary>
        /// Returns true for any array, even an empty one, which is what stops the caller's key
        /// search.
        /// </summary>
        private static bool TryAddStringArray(JToken token, HashSet<string> approvedIds)
        {
            if (!(token is JArray array))
            {
                return false;
            }

            AddIdsFromArray(array, approvedIds);
            return true;
        }

        private static bool TryAddApprovedObjectArray(JToken token, HashSet<string> approvedIds)
        {
            if (!(token is JArray array))
            {
                return false;
            }

            foreach (var obj in array.OfType<JObject>())
            {
                var id = obj.Value<string>("id");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // An entry is kept if any of approved, keep or relevant is true; missing or false
                // flags leave it out, as does a blank id.
                var keep = obj.Value<bool?>("approved") == true
                             || obj.Value<bool?>("keep") == true
                             || obj.Value<bool?>("relevant") == true;

                if (keep)
                {
                    approvedIds.Add(id);
                }
            }

            return true;
        }
    }
}
