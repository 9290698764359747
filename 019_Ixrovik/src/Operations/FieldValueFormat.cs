/*
 * Converts text supplied for a Sitecore field into the raw form that field stores, chosen by the
 * field's type key. Normalize switches on the lower-cased TypeKey. Image and picture values go to
 * NormalizeImage, tree and multilist values to TryNormalizeGuidList, checkboxes to
 * TryNormalizeCheckbox and date fields to NormalizeDate, and other types pass through unchanged.
 * Each outcome is a FieldValueNormalizationResult: success with a value, failure with a message,
 * or a request to wait until isComplete is true. FieldValueFormatParsers also holds standalone
 * bool/out parsers for name-value lists, numbers and picture JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sitecore;
using Sitecore.Data;
using Sitecore.Data.Fields;

namespace Ixrovik.Operations
{
    /// <summary>
    /// Outcome of one normalization. A deferred result has Success true but NormalizedValue null,
    /// so callers must check DeferUntilComplete before writing the value.
    /// </summary>
    public class FieldValueNormalizationResult
    {
        public bool Success { get; set; }
        public bool DeferUntilComplete { get; set; }
        public string NormalizedValue { get; set; }
        public string Error { get; set; }

        /// <summary>
        /// PassThrough and SuccessResult set the same two properties, so the result object cannot
        /// show which one produced it.
        /// </summary>
        public static FieldValueNormalizationResult PassThrough(string value)
        {
            return new FieldValueNormalizationResult
            {
                Success = true,
                NormalizedValue = value
            };
        }

        public static FieldValueNormalizationResult SuccessResult(string value)
        {
            return new FieldValueNormalizationResult
            {
                Success = true,
                NormalizedValue = value
            };
        }

        public static FieldValueNormalizationResult ErrorResult(string error)
        {
            return new FieldValueNormalizationResult
            {
                Success = false,
                Error = error
            };
        }

        public static FieldValueNormalizationResult Defer()
        {
            return new FieldValueNormalizationResult
            {
                Success = true,
                DeferUntilComplete = true
            };
        }
    }

    public static class FieldValueFormat
    {
        private static readonly string GeneralToolInstructions = "Image and picture fields accept `imageId`. Tree and multilist fields accept pipe-separated GUIDs.Checkbox fields accept 1/0. Date fields accept ISO dates or human-readable dates that can be normalized to Sitecore ISO format.";

        public static string GetGeneralToolInstructions()
        {
            return GeneralToolInstructions;
        }

        /// <summary>
        /// Returns a hint for the same type keys Normalize handles, matched case-insensitively. A
        /// null field, a null TypeKey or any other type gets null, leaving
        /// GetGeneralToolInstructions as the fallback text.
        /// </summary>
        public static string GetFieldInstructions(Field field)
        {
            if (field == null)
            {
                return null;
            }

            switch (field.TypeKey?.ToLowerInvariant())
            {
                case "image":
                    return "This image field accepts `imageId`.";
                case "picture":
                    return "This picture field accepts `imageId`.";
                case "enhanced treelist":
                case "multilist":
                case "treelist":
                case "tree list":
                case "treelistex":
                case "tag treelist":
                case "multiroot treelist":
                    return "This selection field accepts either Sitecore GUIDs joined with `|` or a JSON array like `[\"{GUID}\", \"{GUID}\"]`.";
                case "checkbox":
                    return "This checkbox field accepts 1/0.";
                case "datetime":
                    return "This datetime field accepts ISO 8601 values like `2026-03-31T12:00:00Z` and stores them in Sitecore ISO format.";
                case "date":
                    return "This date field accepts ISO dates like `2026-03-31` and stores them in Sitecore ISO format.";
                default:
                    return null;
            }
        }

        public static FieldValueNormalizationResult Normalize(Field field, string value, bool isComplete, SpecialFieldsSupport specialFieldsSupport)
        {
            // With no field or a blank TypeKey, every check is skipped and the value is returned
            // as given.
            if (field == null || string.IsNullOrWhiteSpace(field.TypeKey))
            {
                return FieldValueNormalizationResult.PassThrough(value);
            }

            switch (field.TypeKey.ToLowerInvariant())
            {
                case "image":
                case "picture":
                    return NormalizeImage(field, value, isComplete, specialFieldsSupport);
                case "enhanced treelist":
                case "multilist":
                case "treelist":
                case "tree list":
                case "treelistex":
                case "tag treelist":
                case "multiroot treelist":
                    // A GUID list is parsed only once isComplete is true, because a partly written
                    // GUID would fail TryNormalizeId; until then the caller gets Defer.
                    if (!isComplete)
                    {
                        return FieldValueNormalizationResult.Defer();
                    }

                    string normalizedGuidValue;
                    string guidError;
                    return FieldValueFormatParsers.TryNormalizeGuidList(value, out normalizedGuidValue, out guidError)
                        ? FieldValueNormalizationResult.SuccessResult(normalizedGuidValue)
                        : FieldValueNormalizationResult.ErrorResult(guidError);
                // Checkboxes are normalized even while isComplete is false, unlike the other typed
                // cases.
                case "checkbox":
                    string normalizedCheckbox;
                    string checkboxError;
                    return FieldValueFormatParsers.TryNormalizeCheckbox(value, out normalizedCheckbox, out checkboxError)
                        ? FieldValueNormalizationResult.SuccessResult(normalizedCheckbox)
                        : FieldValueNormalizationResult.ErrorResult(checkboxError);
                case "date":
                case "datetime":
                    return NormalizeDate(value, isComplete);
                default:
                    return FieldValueNormalizationResult.PassThrough(value);
            }
        }

        /// <summary>
        /// Accepts "mediaId" or "mediaId|alt text". The part before the first pipe must parse as a
        /// Sitecore ID, and the trimmed rest becomes the alternate text. For " {id} | Logo " the ID
        /// is {id} and the alt text is "Logo". The stored value comes from
        /// specialFieldsSupport.GetImageFieldValue, and a null support object or a null return is
        /// reported as an error.
        /// </summary>
        private static FieldValueNormalizationResult NormalizeImage(
            Field field,
            string value,
            bool isComplete,
            SpecialFieldsSupport specialFieldsSupport)
        {
            if (!isComplete)
            {
                return FieldValueNormalizationResult.Defer();
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return FieldValueNormalizationResult.PassThrough(string.Empty);
            }

            string trimmedValue = value.Trim();
            int pipeIndex = trimmedValue.IndexOf('|');
            string mediaIdPart = pipeIndex >= 0 ? trimmedValue.Substring(0, pipeIndex).Trim() : trimmedValue;

            ID mediaId;
            // Input whose first part is not an ID is returned untouched, original whitespace
            // included, so any other format is stored as supplied rather than rejected.
            if (!ID.TryParse(mediaIdPart, out mediaId))
            {
                return FieldValueNormalizationResult.PassThrough(value);
            }

            string alternateText = pipeIndex >= 0 ? trimmedValue.Substring(pipeIndex + 1).Trim() : null;
            string formattedImageValue = specialFieldsSupport != null
                ? specialFieldsSupport.GetImageFieldValue(field, mediaId, alternateText)
                : null;

            return formattedImageValue == null
                ? FieldValueNormalizationResult.ErrorResult(
                    "Image and picture fields accept `imageId`.")
                : FieldValueNormalizationResult.SuccessResult(formattedImageValue);
        }

        /// <summary>
        /// A value DateUtil already recognizes as an ISO date is parsed and written back by
        /// DateUtil, so the stored form is uniform. Anything else goes through DateTime.TryParse
        /// with the current culture and is written with DateUtil.ToIsoDate. Blank input clears the
        /// field with an empty string.
        /// </summary>
        private static FieldValueNormalizationResult NormalizeDate(string value, bool isComplete)
        {
            if (!isComplete)
            {
                return FieldValueNormalizationResult.Defer();
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return FieldValueNormalizationResult.PassThrough(string.Empty);
            }

            string trimmedValue = value.Trim();

            if (DateUtil.IsIsoDate(trimmedValue))
            {
                return FieldValueNormalizationResult.SuccessResult(
                    DateUtil.ToIsoDate(DateUtil.IsoDateToDateTime(trimmedValue)));
            }

            DateTime parsedDate;
            return DateTime.TryParse(trimmedValue, out parsedDate)
                ? FieldValueNormalizationResult.SuccessResult(DateUtil.ToIsoDate(parsedDate))
                : FieldValueNormalizationResult.ErrorResult(
                    "Date fields require an ISO date or a parseable date/time string.");
        }
    }

    public static class FieldValueFormatParsers
    {
        /// <summary>
        /// Produces URL-encoded "key=value" pairs joined by "&amp;". Text that does not start with
        /// { or [ is decoded and re-encoded pair by pair. JSON may be an object, whose properties
        /// become pairs, or an array of key/value objects. For {"a b":"x&amp;y"} the result is
        /// "a+b=x%26y", and an empty object or array gives an empty string.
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

            string trimmedValue = value.Trim();
            if (!LooksLikeJson(trimmedValue))
            {
                return TryNormalizeUrlEncodedPairs(trimmedValue, out normalizedValue, out error);
            }

            try
            {
                JToken token = JToken.Parse(trimmedValue);
                // ToList forces the lazy iterator here, so the exceptions it throws for malformed
                // arrays are raised inside this try and become the error message.
                List<KeyValuePair<string, string>> pairs = ExtractNameValuePairs(token).ToList();
                if (pairs.Count == 0)
                {
                    normalizedValue = string.Empty;
                    return true;
                }

                normalizedValue = string.Join(
                    "&",
                    pairs.Select(x => WebUtility.UrlEncode(x.Key ?? string.Empty) + "=" + WebUtility.UrlEncode(x.Value ?? string.Empty)));
                return true;
            }
            catch (Exception ex)
            {
                // On this path normalizedValue still holds the raw input rather than null.
                error = "Enhanced name value list fields expect URL-encoded key/value pairs or JSON objects/arrays of key/value entries. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns upper-case braced GUIDs joined by pipes. Non-JSON input is split on pipes, and
        /// JSON must be an array whose entries are GUID strings or objects with id or Id. A JSON
        /// array of two lower-case unbraced GUID strings becomes "{A}|{B}" in upper case. One entry
        /// that is not a GUID fails the whole list, and an empty array yields an empty string.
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

            string trimmedValue = value.Trim();
            if (!LooksLikeJson(trimmedValue))
            {
                return TryNormalizePipeSeparatedIds(trimmedValue, out normalizedValue, out error);
            }

            try
            {
                JToken token = JToken.Parse(trimmedValue);
                // A JSON object is rejected even if it holds an id; only arrays are accepted.
                if (token.Type != JTokenType.Array)
                {
                    normalizedValue = null;
                    error = "Tree and multilist fields expect either pipe-separated GUIDs or a JSON array of GUIDs.";
                    return false;
                }

                var ids = new List<string>();
                foreach (var child in token.Children())
                {
                    string idValue = ExtractId(child);
                    string guidValue;
                    if (!TryNormalizeId(idValue, out guidValue))
                    {
                        normalizedValue = null;
                        error = "Tree and multilist fields only support GUID item references in JSON arrays.";
                        return false;
                    }

                    ids.Add(guidValue);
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
        /// Maps 1, true, yes, y and on to "1". Maps 0, false, no, n and off to an empty string,
        /// which is the unchecked form stored here. Word forms match in any case, since
        /// bool.TryParse ignores case and the switch compares lower-cased text. Blank input also
        /// yields an empty string.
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

            string trimmedValue = value.Trim();

            if (trimmedValue == "1")
            {
                normalizedValue = "1";
                return true;
            }

            if (trimmedValue == "0")
            {
                normalizedValue = string.Empty;
                return true;
            }

            bool boolValue;
            if (bool.TryParse(trimmedValue, out boolValue))
            {
                normalizedValue = boolValue ? "1" : string.Empty;
                return true;
            }

            switch (trimmedValue.ToLowerInvariant())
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
            }

            error = "Checkbox fields accept true/false, yes/no, on/off, 1, or 0.";
            return false;
        }

        /// <summary>
        /// Parses with NumberStyles.Any and the invariant culture, so thousands separators,
        /// parentheses for negatives and exponents are accepted. For example, "(1,234.50)" becomes
        /// "-1234.50", since decimal keeps the written scale. With requireInteger set, "12.0"
        /// passes the truncate check and is written as "12", while "12.5" fails.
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

            string trimmedValue = value.Trim();
            decimal parsedValue;
            if (!decimal.TryParse(trimmedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedValue))
            {
                normalizedValue = null;
                error = requireInteger
                    ? "Integer fields require a whole number."
                    : "Number fields require a numeric value.";
                return false;
            }

            if (requireInteger && decimal.Truncate(parsedValue) != parsedValue)
            {
                normalizedValue = null;
                error = "Integer fields require a whole number.";
                return false;
            }

            normalizedValue = requireInteger
                ? parsedValue.ToString("0", CultureInfo.InvariantCulture)
                : parsedValue.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Checks shape only: a JSON object with a non-empty Variants or variants array whose
        /// entries are all objects. The contents of each variant are not inspected. A valid value
        /// is re-serialized without whitespace. Keys are matched with exact case, and "Variants"
        /// wins when both are present.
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
                JToken root = JToken.Parse(value);
                if (root.Type != JTokenType.Object)
                {
                    normalizedValue = null;
                    error = "Picture fields expect a JSON object.";
                    return false;
                }

                JToken variantsToken = root["Variants"] ?? root["variants"];
                if (variantsToken == null || variantsToken.Type != JTokenType.Array)
                {
                    normalizedValue = null;
                    error = "Picture fields expect a Variants array.";
                    return false;
                }

                JArray variants = (JArray)variantsToken;
                if (variants.Count == 0)
                {
                    normalizedValue = null;
                    error = "Picture fields expect at least one variant in the Variants array.";
                    return false;
                }

                foreach (JToken variant in variants)
                {
                    if (variant.Type != JTokenType.Object)
                    {
                        normalizedValue = null;
                        error = "Each picture variant must be a JSON object.";
                        return false;
                    }
                }

                normalizedValue = root.ToString(Formatting.None);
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
        /// String tokens yield their text without quotes, while numbers, booleans, objects and
        /// arrays yield compact JSON: 5 gives "5" and {"a":1} gives {"a":1}. A null token or JSON
        /// null gives an empty string.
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
        /// Decodes, then re-encodes each pair, so "a%20b=c d" becomes "a+b=c+d". Empty segments
        /// from doubled &amp; are dropped, and only the first = splits a pair, so "a=b=c" becomes
        /// "a=b%3Dc". A segment without = fails the whole value.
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

            string[] segments = value.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            var normalizedSegments = new List<string>();

            foreach (string segment in segments)
            {
                int idx = segment.IndexOf('=');
                if (idx < 0)
                {
                    normalizedValue = null;
                    error = "Enhanced name value list fields expect key=value pairs.";
                    return false;
                }

                string key = WebUtility.UrlDecode(segment.Substring(0, idx));
                string segmentValue = WebUtility.UrlDecode(segment.Substring(idx + 1));
                normalizedSegments.Add(WebUtility.UrlEncode(key ?? string.Empty) + "=" + WebUtility.UrlEncode(segmentValue ?? string.Empty));
            }

            normalizedValue = string.Join("&", normalizedSegments);
            return true;
        }

        /// <summary>
        /// This is a lazy iterator, so its exceptions surface only while the caller enumerates.
        /// Object property values use JToken.ToString, which keeps strings raw but renders nested
        /// objects as indented JSON. Array entries need key or Key; value or Value defaults to
        /// empty.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ExtractNameValuePairs(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                yield break;
            }

            if (token.Type == JTokenType.Object)
            {
                foreach (JProperty property in ((JObject)token).Properties())
                {
                    yield return new KeyValuePair<string, string>(
                        property.Name,
                        property.Value?.Type == JTokenType.Null ? string.Empty : property.Value?.ToString());
                }

                yield break;
            }

            if (token.Type != JTokenType.Array)
            {
                throw new InvalidOperationException("Expected an object or array.");
            }

            foreach (JToken entry in token.Children())
            {
                if (entry.Type != JTokenType.Object)
                {
                    throw new InvalidOperationException("Array entries must be objects.");
                }

                string key = entry["key"]?.ToString() ?? entry["Key"]?.ToString();
                if (key == null)
                {
                    throw new InvalidOperationException("Array entries must contain a key property.");
                }

                string value = entry["value"]?.ToString() ?? entry["Value"]?.ToString() ?? string.Empty;
                yield return new KeyValuePair<string, string>(key, value);
            }
        }

        /// <summary>
        /// TryNormalizeId trims each segment. Empty segments from doubled pipes are dropped, so two
        /// GUIDs separated by "||" stay two GUIDs, but a whitespace-only segment fails the list.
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

            var ids = new List<string>();
            foreach (string segment in value.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string guidValue;
                if (!TryNormalizeId(segment, out guidValue))
                {
                    normalizedValue = null;
                    error = "Tree and multilist fields only support GUID item references.";
                    return false;
                }

                ids.Add(guidValue);
            }

            normalizedValue = string.Join("|", ids);
            return true;
        }

        /// <summary>
        /// Returns null for numbers, booleans, arrays and objects without id or Id. TryNormalizeId
        /// then fails, and the caller rejects the list.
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
        /// Accepts any form Guid.TryParse reads, braced or unbraced, hyphenated or not. On success
        /// it always emits the braced, upper-case, hyphenated form.
        /// </summary>
        private static bool TryNormalizeId(string value, out string normalizedValue)
        {
            normalizedValue = null;

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();

            Guid id;
            if (Guid.TryParse(trimmed, out id))
            {
                normalizedValue = "{" + id.ToString().ToUpperInvariant() + "}";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the first non-whitespace character is checked: text starting with { or [ counts as
        /// JSON, and JToken.Parse decides whether it actually parses.
        /// </summary>
        private static bool LooksLikeJson(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal) ||
                   trimmed.StartsWith("[", StringComparison.Ordinal);
        }
    }
}
