using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// The stable resource URIs for store content:
    /// `ixrovik://item/{store}/{id}?lang=&amp;version=` and `ixrovik://path/{store}/{path}?lang=&amp;version=`.
    /// Parsing maps a URI to the content tool that serves it (get-items / get-children).
    /// </summary>
    public static class McpResourceUri
    {
        public const string Scheme = "ixrovik";

        /// <summary>
        /// The URI for an item coordinate: `ixrovik://item/{store}/{id}?lang=&amp;version=` (version 0 = latest, omitted from the query).
        /// </summary>
        public static string ItemUri(string store, Guid itemId, string language, int version = 0)
        {
            // The store is percent-escaped because it may hold '/' or '?', which ParseUri would
            // otherwise read as path or query; the id is plain "D" form, e.g. 8-4-4-4-12 hex
            // digits with hyphens.
            string uri = "ixrovik://item/" + Uri.EscapeDataString(store) + "/" + itemId.ToString("D") + "?lang=" + Uri.EscapeDataString(language);
            // Version 0 or below means latest and adds no parameter, because ParseUri rejects a
            // version text below 1.
            return version > 0 ? uri + "&version=" + version : uri;
        }

        /// <summary>
        /// The get-items call a `ixrovik://item/` URI stands for: the exact coordinate, every field, through the tool's own v1 path.
        /// </summary>
        public static ParsedResource ForItemVersion(string store, Guid itemId, string language, int version)
        {
            // A negative version is clamped to 0 here and in RequestedVersion, so the tool call
            // and the recorded coordinate agree.
            JObject requested = new JObject
            {
                ["store"] = store,
                ["id"] = itemId.ToString("D"),
                ["language"] = language,
                ["version"] = Math.Max(0, version)
            };
            // Arguments pin coordinateVersion 1 and request every field with "*", so a resource
            // read always returns the whole item.
            return new ParsedResource
            {
                FunctionName = "get-items",
                Arguments = new JObject
                {
                    ["coordinateVersion"] = 1,
                    ["items"] = new JArray(requested),
                    ["fields"] = new JArray("*")
                },
                Store = store,
                ItemId = itemId,
                RequestedVersion = Math.Max(0, version),
                Language = language
            };
        }

        /// <summary>
        /// The get-children call a `ixrovik://item/.../children` URI stands for.
        /// </summary>
        public static ParsedResource ForChildren(string store, Guid itemId, string language, int version)
        {
            // Unlike get-items, the coordinate sits at the top level of the arguments rather than
            // in an items array.
            return new ParsedResource
            {
                FunctionName = "get-children",
                Arguments = new JObject
                {
                    ["coordinateVersion"] = 1,
                    ["store"] = store,
                    ["itemId"] = itemId.ToString("D"),
                    ["language"] = language,
                    ["version"] = Math.Max(0, version)
                },
                Store = store,
                ItemId = itemId,
                RequestedVersion = Math.Max(0, version),
                Language = language
            };
        }

        /// <summary>
        /// True when a tool result holds exactly the coordinate a resource URI names, in the tool's own v1 shape ({"items":[...]} or a bare array):
        /// a single item with the given id and store, and, when a version is given, that exact version.
        /// </summary>
        public static bool ResultHoldsCoordinate(string json, string store, Guid itemId, int version)
        {
            try
            {
                JToken root = JToken.Parse(json ?? string.Empty);
                // Both a bare array and an object with an "items" array are accepted; any other
                // root, such as a scalar, leaves items null.
                JArray items = root as JArray ?? root["items"] as JArray;
                // Zero or several items count as a miss, so a lookup that matched more than the
                // named coordinate is never passed off as it.
                if (items == null || items.Count != 1)
                {
                    return false;
                }

                JObject item = items[0] as JObject;
                if (item == null)
                {
                    return false;
                }

                Guid actual;
                // A missing or non-GUID id fails TryParse rather than throwing.
                if (!Guid.TryParse((string)item["id"], out actual) || actual != itemId)
                {
                    return false;
                }

                // Store names compare ordinally, so a result whose store differs only in case is a
                // miss.
                if (!string.Equals((string)item["store"], store, StringComparison.Ordinal))
                {
                    return false;
                }

                // With no version requested, any version of the item is accepted.
                if (version <= 0)
                {
                    return true;
                }

                JToken observed = item["version"];
                // A version sent as a string or a float is a miss even when its text equals the
                // requested number.
                return observed != null && observed.Type == JTokenType.Integer && (int)observed == version;
            }
            catch (Exception)
            {
                // Invalid JSON, and an indexer call on a scalar root, end here as a miss instead
                // of an error.
                return false;
            }
        }

        /// <summary>
        /// Parses a resource URI into the content tool that serves it, or null when the URI is not one of ours or states an invalid shape.
        /// ?lang is required and must be a language tag, ?version= must be a positive integer; unknown parameters are rejected.
        /// </summary>
        public static ParsedResource ParseUri(string uri)
        {
            // The 4096 length cap is checked before any parsing, so oversized input is refused
            // cheaply.
            if (string.IsNullOrWhiteSpace(uri) || uri.Length > 4096)
            {
                return null;
            }

            Uri parsed;
            // The scheme compares case-insensitively, matching how URI schemes are defined.
            if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out parsed) || !string.Equals(parsed.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            Dictionary<string, string> query = ParseQuery(parsed.Query);
            if (query == null)
            {
                return null;
            }

            string language;
            // lang is mandatory; a URI without it never falls back to a default language.
            if (!query.TryGetValue("lang", out language) || !IsLanguage(language))
            {
                return null;
            }

            int version = 0;
            string versionText;
            if (query.TryGetValue("version", out versionText))
            {
                // An explicit version must be 1 or more; only omitting it asks for the latest.
                if (!int.TryParse(versionText, out version) || version < 1)
                {
                    return null;
                }
            }

            // Unknown parameters are refused rather than ignored, so a URI cannot look like it
            // narrows a request it does not.
            if (query.Keys.Any(delegate (string key) { return key != "lang" && key != "version"; }))
            {
                return null;
            }

            // Segments stay escaped while splitting, so an escaped '/' inside the store or path
            // stays within one segment.
            string[] rawSegments = parsed.AbsolutePath.Trim('/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (rawSegments.Length < 2)
            {
                return null;
            }

            string store = Unescape(rawSegments[0]);
            // IsStore also rejects the null that Unescape returns for bad percent-encoding.
            if (!IsStore(store))
            {
                return null;
            }

            if (string.Equals(parsed.Host, "item", StringComparison.OrdinalIgnoreCase))
            {
                Guid id;
                // The empty GUID is refused as an item id.
                if (!Guid.TryParse(rawSegments[1], out id) || id == Guid.Empty)
                {
                    return null;
                }

                // The trailing "children" segment matches in any letter case.
                if (rawSegments.Length == 3 && string.Equals(rawSegments[2], "children", StringComparison.OrdinalIgnoreCase))
                {
                    return ForChildren(store, id, language, version);
                }

                if (rawSegments.Length != 2)
                {
                    return null;
                }

                return ForItemVersion(store, id, language, version);
            }

            if (string.Equals(parsed.Host, "path", StringComparison.OrdinalIgnoreCase))
            {
                if (rawSegments.Length != 2)
                {
                    return null;
                }

                string itemPath = Unescape(rawSegments[1]);
                // A path too long, blank, holding NUL, or badly escaped (null) is refused.
                if (string.IsNullOrWhiteSpace(itemPath) || itemPath.Length > 2048 || itemPath.IndexOf('\0') >= 0)
                {
                    return null;
                }

                // Path resources carry no Arguments; the caller has to build the get-items call
                // from Path itself.
                return new ParsedResource
                {
                    FunctionName = "get-items",
                    Store = store,
                    Path = itemPath,
                    RequestedVersion = version,
                    Language = language
                };
            }

            // Any host other than "item" or "path" is not one of ours.
            return null;
        }

        public sealed class ParsedResource
        {
            public string FunctionName { get; set; }
            public JObject Arguments { get; set; }
            public string Store { get; set; }
            public Guid ItemId { get; set; }
            public int RequestedVersion { get; set; }
            public string Language { get; set; }
            public string Path { get; set; }
        }

        private static bool IsLanguage(string value)
        {
            // "*" is refused, so a resource URI always names a single language and never a
            // wildcard.
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 50 && value != "*" && value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
        }

        private static bool IsStore(string value)
        {
            // Leading or trailing whitespace is refused rather than trimmed, so each store name
            // has exactly one spelling.
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 450 && value == value.Trim() && value.All(c => !char.IsControl(c));
        }

        /// <summary>
        /// Decodes one URI path segment; invalid percent-encoding yields null (the URI does not parse).
        /// </summary>
        private static string Unescape(string segment)
        {
            try
            {
                return Uri.UnescapeDataString(segment);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a query string; null on a duplicated key (an ambiguous coordinate is not silently one of its readings).
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] pairs = (query ?? string.Empty).TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                int equals = pairs[i].IndexOf('=');
                // A pair without '=' is a key with an empty value; "lang" given that way then
                // fails IsLanguage.
                string key = Unescape(equals < 0 ? pairs[i] : pairs[i].Substring(0, equals));
                string value = equals < 0 ? string.Empty : Unescape(pairs[i].Substring(equals + 1));
                // Keys are compared after decoding, so "lang" and "%6Cang" together count as a
                // duplicate.
                if (key == null || value == null || result.ContainsKey(key))
                {
                    return null;
                }

                result[key] = value;
            }

            return result;
        }
    }
}
