/*
 * Validates raw field text and rewrites it into one canonical stored form per field kind:
 * URL-encoded pairs joined by '&', braced upper-case GUIDs joined by '|', "1" or empty for
 * checkboxes, invariant-culture number text, and minified picture JSON. Each
 * TryNormalize/TryValidate method follows the same contract: null or whitespace input succeeds
 * with an empty string; success sets normalizedValue and leaves error null; failure returns false
 * with a message in error. Input counts as JSON when it starts with '{' or '['. JSON is parsed
 * with Newtonsoft JToken, while the private helpers do the per-format work and share one GUID
 * canonicalisation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik
{
    public static class FieldValueFormatParsers
    {
        /// <summary>
        /// On success the output is always the URL-encoded form, whichever input was given, so
        /// equivalent inputs are stored identically; for example {"a b":"1"} and a+b=1 both become
        /// a+b=1.
        /// </summary>
        public static bool TryNormalizeEnhancedNameValueList(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            var trimmed = value.Trim();
            // Anything not starting with '{' or '[' takes the key=value path, so text like x{ is
            // reported as a missing '=' rather than a JSON parse error.
            if (!LooksLikeJson(trimmed))
            {
                return TryNormalizeUrlEncodedPairs(trimmed, out normalizedValue, out error);
            }

            try
            {
                var parsed = JToken.Parse(trimmed);
                // ToList forces the lazy iterator here, inside the try, so the
                // InvalidOperationException it throws for bad array entries is caught below and
                // becomes the error message.
                var pairs = ExtractNameValuePairs(parsed).ToList();
                // An empty object or empty array yields no pairs and is treated like empty input.
                if (pairs.Count == 0)
                {
                    normalizedValue = string.Empty;
                    return true;
                }

                // Keys and values are encoded separately, so an '&' or '=' inside them becomes a
                // percent escape and cannot break the pair structure.
                normalizedValue = string.Join("&", pairs.Select(x =>
                    WebUtility.UrlEncode(x.Key ?? string.Empty) + "=" +
                    WebUtility.UrlEncode(x.Value ?? string.Empty)));
                return true;
            }
            catch (Exception ex)
            {
                error = "Enhanced name value list fields expect URL-encoded key/value pairs or JSON objects/arrays of key/value entries. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts pipe-separated GUIDs or a JSON array whose entries are GUID strings or objects
        /// with an id/Id property; on success the result is braced upper-case GUIDs joined by '|'.
        /// </summary>
        public static bool TryNormalizeGuidList(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            var trimmed = value.Trim();
            // The pipe format is tried first unless the text starts with '[', because a single
            // braced GUID also starts with '{' and would otherwise be handed to the JSON parser.
            if (!trimmed.StartsWith("[", StringComparison.Ordinal) &&
                TryNormalizePipeSeparatedIds(trimmed, out normalizedValue, out error))
            {
                return true;
            }

            // When the pipe attempt failed and the text is not JSON-like, the error and null
            // normalizedValue it left are returned as they are.
            if (!LooksLikeJson(trimmed))
            {
                return false;
            }

            try
            {
                var parsed = JToken.Parse(trimmed);
                if (parsed.Type != JTokenType.Array)
                {
                    normalizedValue = null;
                    error = "Tree and multilist fields expect either pipe-separated GUIDs or a JSON array of GUIDs.";
                    return false;
                }

                var ids = new List<string>();
                foreach (var child in parsed.Children())
                {
                    // A single bad entry fails the whole list, and no partial result is returned.
                    if (!TryNormalizeId(ExtractId(child), out var normalizedId))
                    {
                        normalizedValue = null;
                        error = "Tree and multilist fields only support GUID item references in JSON arrays.";
                        return false;
                    }

                    ids.Add(normalizedId);
                }

                normalizedValue = string.Join("|", ids);
                return true;
            }
            catch (Exception ex)
            {
                normalizedValue = null;
                error = "Tree and multilist fields expect either pipe-separated GUIDs or a JSON array of GUIDs. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// True values map to "1" and false values to an empty string, so an unchecked box is
        /// stored as empty rather than "0".
        /// </summary>
        public static bool TryNormalizeCheckbox(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            var trimmed = value.Trim();
            if (trimmed == "1")
            {
                normalizedValue = "1";
                return true;
            }

            if (trimmed == "0")
            {
                normalizedValue = string.Empty;
                return true;
            }

            // bool.TryParse ignores case, so "TRUE" and "False" are handled here before the word
            // switch.
            if (bool.TryParse(trimmed, out var parsedBool))
            {
                normalizedValue = parsedBool ? "1" : string.Empty;
                return true;
            }

            switch (trimmed.ToLowerInvariant())
            {
                case "yes":
                case "y":
                case "on":
                    normalizedValue = "1";
                    return true;
                case "no":
                case "n":
                case "off":
                    normalizedValue = string.Empty;
                    return true;
                default:
                    // On this failure path normalizedValue still holds the original input, not
                    // null.
                    error = "Checkbox fields accept true/false, yes/no, on/off, 1, or 0.";
                    return false;
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any in the invariant culture, so inputs such as 1,234.50, (5)
        /// and 1e3 are accepted; the output drops grouping, parentheses and exponents, giving
        /// 1234.50, -5 and 1000.
        /// </summary>
        public static bool TryNormalizeNumber(string value, bool requireInteger, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            if (!decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                normalizedValue = null;
                error = requireInteger ? "Integer fields require a whole number." : "Number fields require a numeric value.";
                return false;
            }

            // Decimal equality ignores scale, so 12.0 passes because Truncate gives 12, while 12.5
            // fails.
            if (requireInteger && decimal.Truncate(parsed) != parsed)
            {
                normalizedValue = null;
                error = "Integer fields require a whole number.";
                return false;
            }

            // The "0" format turns 12.0 into "12"; the non-integer branch keeps the parsed scale,
            // so 1.50 stays "1.50".
            normalizedValue = requireInteger
                ? parsed.ToString("0", CultureInfo.InvariantCulture)
                : parsed.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Checks structure only: a top-level object with a non-empty Variants or variants array
        /// whose entries are all objects. The contents of each variant are not inspected, and on
        /// success the JSON is re-emitted minified.
        /// </summary>
        public static bool TryValidatePictureJson(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            try
            {
                var parsed = JToken.Parse(value);
                if (parsed.Type != JTokenType.Object)
                {
                    normalizedValue = null;
                    error = "Picture fields expect a JSON object.";
                    return false;
                }

                // When both spellings are present, the capitalised property wins.
                var variants = parsed["Variants"] ?? parsed["variants"];
                if (variants == null || variants.Type != JTokenType.Array)
                {
                    normalizedValue = null;
                    error = "Picture fields expect a Variants array.";
                    return false;
                }

                var variantsArray = (JArray)variants;
                if (variantsArray.Count == 0)
                {
                    normalizedValue = null;
                    error = "Picture fields expect at least one variant in the Variants array.";
                    return false;
                }

                foreach (var v in variantsArray)
                {
                    if (v.Type != JTokenType.Object)
                    {
                        normalizedValue = null;
                        error = "Each picture variant must be a JSON object.";
                        return false;
                    }
                }

                normalizedValue = parsed.ToString(Formatting.None);
                return true;
            }
            catch (Exception ex)
            {
                normalizedValue = null;
                error = "Picture fields expect valid JSON. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A string token returns its raw text without quotes; any other kind returns compact JSON,
        /// so the number 5 becomes "5" and an object becomes {"a":1}.
        /// </summary>
        public static string ConvertTokenToFieldString(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return string.Empty;
            }

            return token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString(Formatting.None);
        }

        /// <summary>
        /// Each pair is decoded and then re-encoded, so equivalent spellings such as %20 and +
        /// converge on one encoding. Empty segments from '&amp;&amp;' or a trailing '&amp;' are
        /// dropped.
        /// </summary>
        private static bool TryNormalizeUrlEncodedPairs(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value;
            error = null;
            if (string.IsNullOrEmpty(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            var segments = value.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            var roundTripped = new List<string>();
            foreach (var segment in segments)
            {
                // Only the first '=' splits the segment, so in a=b=c the value is b=c, and that
                // '=' is percent-encoded on the way back.
                var separatorIndex = segment.IndexOf('=');
                if (separatorIndex < 0)
                {
                    normalizedValue = null;
                    error = "Enhanced name value list fields expect key=value pairs.";
                    return false;
                }

                var key = WebUtility.UrlDecode(segment.Substring(0, separatorIndex));
                var val = WebUtility.UrlDecode(segment.Substring(separatorIndex + 1));
                roundTripped.Add(WebUtility.UrlEncode(key ?? string.Empty) + "=" + WebUtility.UrlEncode(val ?? string.Empty));
            }

            normalizedValue = string.Join("&", roundTripped);
            return true;
        }

        /// <summary>
        /// An object gives one pair per property, and a JSON null value becomes empty. Any other
        /// non-string value is rendered with ToString, so nested JSON is stored as its text. An
        /// array must hold only objects.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ExtractNameValuePairs(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                yield break;
            }

            if (token.Type == JTokenType.Object)
            {
                foreach (var property in ((JObject)token).Properties())
                {
                    yield return new KeyValuePair<string, string>(property.Name, property.Value?.Type == JTokenType.Null ? string.Empty : property.Value?.ToString());
                }
                yield break;
            }

            if (token.Type != JTokenType.Array)
            {
                throw new InvalidOperationException("Expected an object or array.");
            }

            foreach (var child in token.Children())
            {
                if (child.Type != JTokenType.Object)
                {
                    throw new InvalidOperationException("Array entries must be objects.");
                }

                // Lower-case property names take precedence over capitalised ones. A missing value
                // becomes empty, but a missing key throws.
                var key = child["key"]?.ToString() ?? child["Key"]?.ToString();
                if (key == null)
                {
                    throw new InvalidOperationException("Array entries must contain a key property.");
                }

                var value = child["value"]?.ToString() ?? child["Value"]?.ToString() ?? string.Empty;
                yield return new KeyValuePair<string, string>(key, value);
            }
        }

        /// <summary>
        /// Doubled or trailing pipes produce empty segments that are skipped rather than rejected;
        /// any remaining segment that is not a GUID fails the whole list.
        /// </summary>
        private static bool TryNormalizePipeSeparatedIds(string value, out string normalizedValue, out string error)
        {
            normalizedValue = value ?? string.Empty;
            error = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                normalizedValue = string.Empty;
                return true;
            }

            var parts = value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            var ids = new List<string>();
            foreach (var part in parts)
            {
                if (!TryNormalizeId(part, out var normalizedId))
                {
                    normalizedValue = null;
                    error = "Tree and multilist fields only support GUID item references.";
                    return false;
                }

                ids.Add(normalizedId);
            }

            normalizedValue = string.Join("|", ids);
            return true;
        }

        /// <summary>
        /// Numbers, booleans and arrays return null, which makes TryNormalizeId reject them.
        /// </summary>
        private static string ExtractId(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                return token.Value<string>();
            }

            if (token.Type != JTokenType.Object)
            {
                return null;
            }

            return token["id"]?.ToString() ?? token["Id"]?.ToString();
        }

        /// <summary>
        /// Guid.TryParse accepts several standard forms (hyphenated, braced, parenthesised, plain
        /// 32 hex digits). Each is rewritten as braced upper-case hyphenated text, the same text
        /// ContentIdFormat.Braced produces.
        /// </summary>
        private static bool TryNormalizeId(string value, out string normalizedValue)
        {
            normalizedValue = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (Guid.TryParse(value.Trim(), out var guid))
            {
                normalizedValue = "{" + guid.ToString().ToUpperInvariant() + "}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// This is a prefix test only; it does not check that the rest is valid JSON.
        /// </summary>
        private static bool LooksLikeJson(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal) ||
                trimmed.StartsWith("[", StringComparison.Ordinal);
        }
    }
}
