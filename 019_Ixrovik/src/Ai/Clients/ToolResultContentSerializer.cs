/*
 * Converts tool result content to JSON text and back with Newtonsoft.Json. Deserialize rebuilds
 * two part shapes, objects whose type is "text" or "image_url", as TextChatContent and
 * ImageChatContent. It passes JSON scalars through as raw values and drops anything else.
 * HasRichContent tells whether a value is a list containing such parts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Ai.Clients
{
    public static class ToolResultContentSerializer
    {
        public static string? Serialize(object? content)
        {
            // Null stays null rather than becoming the JSON text "null".
            if (content == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(content);
        }

        public static object? Deserialize(string? serializedContent)
        {
            if (string.IsNullOrWhiteSpace(serializedContent))
            {
                return null;
            }

            // Text that is not valid JSON makes JToken.Parse throw; blank input never reaches it.
            var token = JToken.Parse(serializedContent);
            return DeserializeToken(token);
        }

        public static bool HasRichContent(object? content)
        {
            // A string does not pass this test, because it enumerates chars, a value type that
            // IEnumerable<object> covariance excludes.
            if (content is IEnumerable<object> contentList)
            {
                return contentList.Any(item => item is ImageChatContent || item is TextChatContent);
            }

            return false;
        }

        private static object? DeserializeToken(JToken? token)
        {
            switch (token)
            {
                case JArray array:
                    // Unrecognised items come back null and are filtered out, so
                    // [{"type":"text","text":"hi"}, 5, {"type":"other"}, [1]] yields a two-item
                    // list: a TextChatContent and the number 5.
                    return array
                        .Select(DeserializeArrayItem)
                        .Where(item => item != null)
                        .ToList<object>();
                case JValue value:
                    return value.Value;
                default:
                    // A top-level object becomes a single part or null, never a list.
                    return DeserializeArrayItem(token);
            }
        }

        private static object? DeserializeArrayItem(JToken? token)
        {
            if (token == null)
            {
                return null;
            }

            if (token is JValue scalar)
            {
                return scalar.Value;
            }

            if (token is not JObject obj)
            {
                return null;
            }

            var type = GetPropertyValue(obj, "type");

            // The type value is compared case-sensitively, while the property names below are
            // looked up ignoring case.
            switch (type)
            {
                case "text":
                    return new TextChatContent
                    {
                        Type = "text",
                        Text = GetPropertyValue(obj, "text"),
                        cache_control = GetPropertyToken(obj, "cache_control")?.ToObject<CacheControl>()
                    };
                case "image_url":
                    return new ImageChatContent
                    {
                        Type = "image_url",
                        ImageUrl = GetPropertyToken(obj, "image_url", "imageUrl", "ImageUrl")?.ToObject<ChatUrl>()
                    };
                default:
                    return null;
            }
        }

        private static string? GetPropertyValue(JObject obj, params string[] propertyNames)
        {
            // ToString on a string token gives its raw text without quotes; on an object it gives
            // JSON text.
            return GetPropertyToken(obj, propertyNames)?.ToString();
        }

        private static JToken? GetPropertyToken(JObject obj, params string[] propertyNames)
        {
            if (obj == null || propertyNames == null || propertyNames.Length == 0)
            {
                return null;
            }

            foreach (var propertyName in propertyNames)
            {
                var property = obj.Properties().FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property != null)
                {
                    return property.Value;
                }
            }

            return null;
        }
    }
}
