/*
 * Validates raw JSON arguments for four capture tools strictly before they become typed argument
 * objects. Each TryParse method parses one JSON object with duplicate names rejected and reads an
 * exact page coordinate (coordinate version 1, store, item GUID, language, version) into a
 * CapturePageTargetContext. It then type-checks the optional fields and finally refuses any
 * property the argument class does not declare. On failure a method returns false with the most
 * specific error message available. TryValidatePersisted picks the parser by tool name and adds a
 * stricter rule for stored rendering-host calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    public static class CaptureToolArgumentsContract
    {
        public const string CapturePageDomToolName = "capture-page-dom";
        public const string CapturePageScreenshotToolName = "capture-page-screenshot";
        public const string CreateComponentThumbnailToolName = "create-component-thumbnail";
        public const string GetRenderingHostContextToolName = "get-rendering-host-context";
        /// <summary>
        /// TryReadExactTarget accepts only this coordinate version and rejects any other value,
        /// including a missing one.
        /// </summary>
        public const int CurrentCoordinateVersion = 1;

        public static bool TryParseCapturePageDom(
            string json,
            out CapturePageDomFunction.CapturePageDomArgs arguments,
            out CapturePageTargetContext target,
            out string error)
        {
            arguments = null;
            target = null;
            // Steps run left to right and stop at the first failure, so error holds that step's
            // message. Each validator resets error to null when it succeeds.
            if (!TryParseObject(json, out var value, out error) ||
                !TryReadExactTarget(value, "coordinateVersion", "store", "itemId", "language", "version", out target, out error) ||
                !TryValidateOptionalString(value, "title", out error) ||
                !TryValidateOptionalInteger(value, "viewportWidth", out error) ||
                !TryValidateOptionalInteger(value, "viewportHeight", out error) ||
                !TryConvert(value, out arguments))
            {
                arguments = null;
                target = null;
                // TryConvert never sets error. When only it fails, error is still null and this
                // fallback message is used.
                error ??= "Capture page DOM arguments are malformed";
                return false;
            }

            return true;
        }

        public static bool TryParseCapturePageScreenshot(
            string json,
            out CapturePageScreenshotFunction.CapturePageScreenshotArgs arguments,
            out CapturePageTargetContext target,
            out string error)
        {
            arguments = null;
            target = null;
            if (!TryParseObject(json, out var value, out error) ||
                !TryReadExactTarget(value, "coordinateVersion", "store", "itemId", "language", "version", out target, out error) ||
                !TryValidateOptionalString(value, "title", out error) ||
                !TryValidateOptionalString(value, "description", out error) ||
                !TryValidateOptionalString(value, "scope", out error) ||
                !TryValidateOptionalString(value, "fromComponentId", out error) ||
                !TryValidateOptionalString(value, "toComponentId", out error) ||
                !TryValidateOptionalInteger(value, "padding", out error) ||
                !TryValidateOptionalInteger(value, "viewportWidth", out error) ||
                !TryValidateOptionalInteger(value, "viewportHeight", out error) ||
                !TryConvert(value, out arguments))
            {
                arguments = null;
                target = null;
                error ??= "Capture page screenshot arguments are malformed";
                return false;
            }

            return true;
        }

        public static bool TryParseCreateComponentThumbnail(
            string json,
            out CreateComponentThumbnailFunction.CreateComponentThumbnailArgs arguments,
            out CapturePageTargetContext target,
            out string error)
        {
            arguments = null;
            target = null;
            // The thumbnail tool names its coordinate fields pageStore, pageId, pageLanguage and
            // pageVersion instead of store, itemId, language and version.
            if (!TryParseObject(json, out var value, out error) ||
                !TryReadExactTarget(value, "coordinateVersion", "pageStore", "pageId", "pageLanguage", "pageVersion", out target, out error))
            {
                return false;
            }

            // componentId must be a non-blank string. A number or a null value reads as null here
            // and fails the check.
            if (string.IsNullOrWhiteSpace(ReadExactString(value, "componentId")))
            {
                error = "componentId is required";
                return false;
            }

            if (!TryValidateOptionalInteger(value, "padding", out error) ||
                !TryValidateOptionalInteger(value, "viewportWidth", out error) ||
                !TryValidateOptionalInteger(value, "viewportHeight", out error) ||
                !TryConvert(value, out arguments))
            {
                arguments = null;
                target = null;
                error ??= "Create component thumbnail arguments are malformed";
                return false;
            }

            return true;
        }

        public static bool TryParseGetRenderingHostContext(
            string json,
            out GetRenderingHostContextArguments arguments,
            out CapturePageTargetContext explicitTarget,
            out bool hasExplicitCoordinate,
            out string error)
        {
            arguments = null;
            explicitTarget = null;
            hasExplicitCoordinate = false;
            if (!TryParseObject(json, out var value, out error))
            {
                return false;
            }

            string[] names =
            {
                "coordinateVersion", "store", "itemId", "language", "version"
            };
            // Property returns non-null for a property that is present with a null value, so
            // "store": null counts as supplied. Example: giving only store and itemId yields 2,
            // which is neither 0 nor 5, so the call fails.
            int suppliedCount = names.Count(name => value.Property(name, StringComparison.Ordinal) != null);
            // This is set before the all-or-none check, so it is already true when that check
            // fails.
            hasExplicitCoordinate = suppliedCount > 0;
            if (suppliedCount != 0 && suppliedCount != names.Length)
            {
                error = "coordinateVersion, store, itemId, language, and version must either all be supplied or all be omitted";
                return false;
            }

            // With no coordinate fields, explicitTarget stays null and the call can still succeed.
            // Only siteName and undeclared properties are then checked.
            if (hasExplicitCoordinate && !TryReadExactTarget(value, names[0], names[1], names[2], names[3], names[4], out explicitTarget, out error))
            {
                return false;
            }

            if (!TryValidateOptionalString(value, "siteName", out error) ||
                !TryConvert(value, out arguments))
            {
                arguments = null;
                explicitTarget = null;
                error ??= "Rendering host context arguments are malformed";
                return false;
            }

            return true;
        }

        public static bool TryValidatePersisted(string toolName, string json, out string error)
        {
            switch (toolName)
            {
                case CapturePageDomToolName:
                    return TryParseCapturePageDom(json, out _, out _, out error);
                case CapturePageScreenshotToolName:
                    return TryParseCapturePageScreenshot(json, out _, out _, out error);
                case CreateComponentThumbnailToolName:
                    return TryParseCreateComponentThumbnail(json, out _, out _, out error);
                case GetRenderingHostContextToolName:
                    {
                        if (!TryParseGetRenderingHostContext(json, out _, out _, out bool hasCoordinate, out error))
                        {
                            return false;
                        }

                        // A call may omit the coordinate at parse time, but a persisted call must
                        // carry all five fields.
                        if (!hasCoordinate)
                        {
                            error = "Persisted rendering-host calls require a frozen coordinateVersion 1, store, itemId, language, and version; legacy empty arguments cannot rebind to the current editor item";
                            return false;
                        }

                        return true;
                    }
                // Unknown tool names fail instead of passing unvalidated.
                default:
                    error = "No capture argument contract is registered for this tool";
                    return false;
            }
        }

        private static bool TryReadExactTarget(
            JObject value,
            string coordinateVersionName,
            string storeName,
            string itemIdName,
            string languageName,
            string versionName,
            out CapturePageTargetContext target,
            out string error)
        {
            target = null;
            var coordinateVersionToken = value[coordinateVersionName];
            // The token must be a JSON integer equal to 1. A string such as "1" or a float such as
            // 1.0 is rejected.
            if (coordinateVersionToken == null ||
                coordinateVersionToken.Type != JTokenType.Integer ||
                !long.TryParse(coordinateVersionToken.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var coordinateVersion) ||
                coordinateVersion != CurrentCoordinateVersion)
            {
                error = $"{coordinateVersionName} {CurrentCoordinateVersion} is required; legacy capture coordinates are inactive";
                return false;
            }

            // Store and language are only read here. A missing or non-string value becomes null
            // and is left for BuildTargetContext to judge.
            var store = ReadExactString(value, storeName);
            var itemId = ReadExactString(value, itemIdName);
            var language = ReadExactString(value, languageName);
            // Version is checked before itemId, so when both are bad the version message is the
            // one reported.
            var versionToken = value[versionName];
            // Example: 0 passes and -1 fails. 3000000000 parses as a long but exceeds int.MaxValue
            // and fails, which keeps the later cast to int in range.
            if (versionToken == null ||
                versionToken.Type != JTokenType.Integer ||
                !long.TryParse(versionToken.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ||
                version < 0 ||
                version > int.MaxValue)
            {
                error = $"{versionName} must be a nonnegative integer (0 means latest)";
                return false;
            }

            // itemId must be a string with no surrounding whitespace that parses as a non-empty
            // GUID. A leading space or the all-zero GUID is rejected.
            if (itemId == null ||
                itemId != itemId.Trim() ||
                !Guid.TryParse(itemId, out var parsedItemId) ||
                parsedItemId == Guid.Empty)
            {
                error = $"{itemIdName} must be the item's Ixrovik id (a GUID) as the content tools report it; the store's own id of an item is not a capture coordinate";
                return false;
            }

            target = BrowserBoundCaptureSupport.BuildTargetContext(store, itemId, language, (int)version);
            // A null from BuildTargetContext means the four values together do not form a usable
            // coordinate.
            if (target == null)
            {
                error = $"{storeName}, {itemIdName}, {languageName}, and {versionName} must form one exact page coordinate";
                return false;
            }

            error = null;
            return true;
        }

        private static string ReadExactString(JObject value, string propertyName)
        {
            var token = value[propertyName];
            // Only a JSON string token yields a value. Numbers, booleans, null and missing
            // properties all give null.
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static bool TryValidateOptionalString(JObject value, string propertyName, out string error)
        {
            // The lookup is ordinal, so a property named "Title" is not checked here as title.
            var property = value.Property(propertyName, StringComparison.Ordinal);
            // An explicit null is treated the same as an absent property.
            if (property == null || property.Value.Type == JTokenType.Null || property.Value.Type == JTokenType.String)
            {
                error = null;
                return true;
            }

            error = $"{propertyName} must be a string when supplied";
            return false;
        }

        private static bool TryValidateOptionalInteger(JObject value, string propertyName, out string error)
        {
            var property = value.Property(propertyName, StringComparison.Ordinal);
            if (property == null || property.Value.Type == JTokenType.Null)
            {
                error = null;
                return true;
            }

            // Only integer tokens within Int32 range pass. An integer too large even for a long
            // fails long.TryParse and is rejected as well. The float 5.0 and the string "5" both
            // fail.
            if (property.Value.Type == JTokenType.Integer &&
                long.TryParse(property.Value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) &&
                parsed >= int.MinValue &&
                parsed <= int.MaxValue)
            {
                error = null;
                return true;
            }

            error = $"{propertyName} must be an integer when supplied";
            return false;
        }

        private static bool TryParseObject(string json, out JObject value, out string error)
        {
            value = null;
            error = null;
            try
            {
                // JObject.Parse throws for text that is not a single object, such as an array or a
                // bare number. This setting makes a repeated property name throw too.
                value = JObject.Parse(json, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                return true;
            }
            catch
            {
                // Every parse exception maps to this one message.
                error = "Arguments must be one JSON object without duplicate properties";
                return false;
            }
        }

        private static bool TryConvert<T>(JObject value, out T arguments)
            where T : class
        {
            arguments = null;
            try
            {
                // The allowed names are each public property's JsonProperty name, or its CLR name
                // when it has none, compared ordinally.
                var propertyNames = new HashSet<string>(
                    typeof(T).GetProperties().Select(property =>
                        (Attribute.GetCustomAttribute(property, typeof(JsonPropertyAttribute)) as JsonPropertyAttribute)?.PropertyName
                        ?? property.Name),
                    StringComparer.Ordinal);
                // Any JSON property outside that set fails the conversion. Extra or misspelled
                // fields are therefore rejected rather than ignored.
                if (value.Properties().Any(property => !propertyNames.Contains(property.Name)))
                {
                    return false;
                }

                // Deserialization errors, such as a type mismatch in a field not checked earlier,
                // are caught below and also return false.
                arguments = value.ToObject<T>();
                return arguments != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// These properties define which JSON names TryConvert allows for
        /// get-rendering-host-context, so a new field must be added here before callers can send
        /// it.
        /// </summary>
        [PreserveNames]
        public sealed class GetRenderingHostContextArguments
        {
            [JsonProperty("coordinateVersion")]
            public int? CoordinateVersion { get; set; }

            [JsonProperty("store")]
            public string Store { get; set; }

            [JsonProperty("itemId")]
            public string ItemId { get; set; }

            [JsonProperty("language")]
            public string Language { get; set; }

            [JsonProperty("version")]
            public int? Version { get; set; }

            [JsonProperty("siteName")]
            public string SiteName { get; set; }
        }
    }
}
