using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Ixrovik.Ai.Clients;
using Ixrovik.Models;
using Ixrovik.Operations;

namespace Ixrovik.Ai
{
    /// <summary>
    /// ImageCost, CostKnown and NestedModelTokens only reach the serialized output when CostKnown
    /// has a value.
    /// </summary>
    [Ixrovik.PreserveNames]
    public class ToolCallResult
    {
        /// <summary>
        /// A human-readable message describing the outcome.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Raw JSON payload returned by the tool.
        /// </summary>
        public string Json { get; set; }

        /// <summary>
        /// When true, the property names of <see cref="Json"/> are passed through unchanged
        /// instead of being camel-cased during serialization.
        /// </summary>
        public bool PreserveJsonPropertyNames { get; set; }

        /// <summary>
        /// Optional structured message content for the model (supports rich content parts like images).
        /// </summary>
        public object ModelContent { get; set; }

        /// <summary>
        /// Optional list of edit operations produced by tool execution.
        /// </summary>
        public List<EditOperation> EditOperations { get; set; }

        /// <summary>
        /// Optional error message if the tool execution failed.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Optional approval request if the tool requires user approval before proceeding.
        /// </summary>
        public ToolApprovalRequest ApprovalRequired { get; set; }

        /// <summary>
        /// The dollar cost of the model tokens this tool consumed internally.
        /// </summary>
        public decimal ImageCost { get; set; }

        /// <summary>
        /// Whether <see cref="ImageCost"/> reflects an exact charge.
        /// Null for tools that report no cost.
        /// </summary>
        public bool? CostKnown { get; set; }

        /// <summary>
        /// Total token count of the model tokens this tool consumed internally.
        /// </summary>
        public int NestedModelTokens { get; set; }

        /// <summary>
        /// Optional list of long-running tasks started by the tool.
        /// </summary>
        public List<Task> LongRunningTasks { get; set; }

        /// <summary>
        /// True when the tool paused the run to wait for a person's answer.
        /// </summary>
        public bool WaitingForHuman { get; set; }

        /// <summary>
        /// The question the person is asked while the run waits.
        /// </summary>
        public string WaitingForHumanMessage { get; set; }

        /// <summary>
        /// Hash of the call's arguments; a dismissal reported back with it stops the same question
        /// being asked again.
        /// </summary>
        public string WaitingForHumanUniqueHashSeed { get; set; }

        /// <summary>
        /// The arguments of the call that produced this result.
        /// </summary>
        public string Args { get; set; }

        /// <summary>
        /// The name of the function that produced this result.
        /// </summary>
        public string FunctionCalled { get; set; }

        /// <summary>
        /// Named values the tool hands back besides its message.
        /// </summary>
        public Dictionary<string, string> ReturnValues { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// A group of questions put to the person at once, as JSON.
        /// </summary>
        public string QuestionGroup { get; set; }
    }

    public static class ToolCallResultSerializer
    {
        /// <summary>
        /// Camel-cases the JSON property names that are shaped like schema property names, unless
        /// <paramref name="preservePropertyNames"/> is set. Values are left untouched; input that is
        /// not valid JSON passes through unchanged.
        /// </summary>
        private static string NormalizeJsonPropertyNames(string json, bool preservePropertyNames)
        {
            try
            {
                // Parsing and writing back with Formatting.None removes whitespace even when names
                // are preserved.
                var token = JToken.Parse(json);
                return (preservePropertyNames ? token : CamelCaseToken(token)).ToString(Formatting.None);
            }
            catch (JsonException)
            {
                return json;
            }
        }

        /// <summary>
        /// Default naming strategy settings; only names passing IsSchemaPropertyName are given to
        /// it.
        /// </summary>
        private static readonly CamelCaseNamingStrategy CamelCaseNamingStrategy = new CamelCaseNamingStrategy();

        private static JToken CamelCaseToken(JToken token)
        {
            switch (token as JContainer)
            {
                case JObject obj:
                    // Rebuilt rather than renamed in place. If two keys camel-case to the same
                    // name, the later one overwrites the earlier.
                    var renamed = new JObject();
                    foreach (var prop in obj.Properties())
                    {
                        // camelCase schema-shaped keys; keep others as they are.
                        bool isSchemaName = IsSchemaPropertyName(prop.Name);
                        string newName = isSchemaName
                            ? CamelCaseNamingStrategy.GetPropertyName(prop.Name, hasSpecifiedName: false)
                            : prop.Name;
                        renamed[newName] = CamelCaseToken(prop.Value);
                    }
                    return renamed;
                case JArray array:
                    var renamedArray = new JArray();
                    foreach (var item in array)
                    {
                        renamedArray.Add(CamelCaseToken(item));
                    }
                    return renamedArray;
                default:
                    // Scalars (JValue) and other leaves pass through unchanged.
                    return token.DeepClone();
            }
        }

        public static string NormalizeJson(string json, bool preservePropertyNames = false) =>
            json == null ? null : NormalizeJsonPropertyNames(json, preservePropertyNames);

        // Only rename names shaped like ordinary schema property names.
        public static bool IsSchemaPropertyName(string propertyName) =>
            !string.IsNullOrEmpty(propertyName) &&
            propertyName.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_');

        /// <summary>
        /// overrideSpecifiedNames also camel-cases names set by JsonProperty; dictionary keys keep
        /// their casing.
        /// </summary>
        private static readonly JsonSerializerSettings CamelCaseSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy(
                    processDictionaryKeys: false, overrideSpecifiedNames: true),
            },
        };

        public static string Serialize(ToolCallResult result)
        {
            if (result == null)
            {
                return null;
            }

            // When the tool reports a cost, wrap the result and attach the billing details.
            if (result.CostKnown.HasValue)
            {
                // Becomes the inner object itself when Json parses to an object, so billing and
                // message are merged into the tool's own fields. Arrays, scalars and raw text go
                // under "result".
                var wrapped = new JObject();
                if (!string.IsNullOrWhiteSpace(result.Json))
                {
                    JToken inner;
                    try { inner = JToken.Parse(NormalizeJsonPropertyNames(result.Json, result.PreserveJsonPropertyNames)); }
                    catch (JsonException) { inner = new JValue(result.Json); } // not valid JSON: keep the raw text
                    if (inner is JObject innerObj)
                    {
                        wrapped = innerObj;
                    }
                    else
                    {
                        wrapped["result"] = inner;
                    }
                }

                if (result.Message != null)
                {
                    // Message and billing replace any keys of the same name in the tool's JSON.
                    wrapped["message"] = result.Message;
                }

                wrapped["billing"] = new JObject
                {
                    ["cost"] = result.ImageCost,
                    ["costKnown"] = result.CostKnown.Value,
                    ["tokens"] = result.NestedModelTokens,
                };

                return wrapped.ToString(Formatting.None);
            }

            // Without cost data the Json alone is returned and Message is dropped whenever Json is
            // present.
            if (!string.IsNullOrWhiteSpace(result.Json))
            {
                return NormalizeJsonPropertyNames(result.Json, result.PreserveJsonPropertyNames);
            }

            if (result.Message == null)
            {
                return null;
            }

            // Message-only results get a minimal object with a camel-cased message field.
            return SerializeObject(new MessageResult { Message = result.Message });
        }

        /// <summary>
        /// Serializes any value with camelCase property names, including explicitly specified
        /// names; dictionary keys are left unchanged.
        /// </summary>
        public static string SerializeObject(object value) =>
            value == null ? null : JsonConvert.SerializeObject(value, CamelCaseSettings);
    }

    public static class ToolResultContentSerializer
    {
        /// <summary>
        /// Serializes tool-result content to JSON: a primitive string for string content,
        /// or a JSON array preserving structured (multimodal) parts.
        /// </summary>
        public static string Serialize(object content)
        {
            return content == null ? null : JsonConvert.SerializeObject(content);
        }

        /// <summary>
        /// Throws JsonException on non-blank text that is not valid JSON; only blank input returns
        /// null.
        /// </summary>
        public static object Deserialize(string serializedContent)
        {
            if (string.IsNullOrWhiteSpace(serializedContent))
            {
                return null;
            }

            var token = JToken.Parse(serializedContent);
            return DeserializeToken(token);
        }

        public static bool HasRichContent(object content)
        {
            // True as soon as any item is a text or image part; strings and other values do not
            // count.
            if (content is IEnumerable<object> items)
            {
                foreach (var item in items)
                {
                    if (item is ImageChatContent || item is TextChatContent)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static object DeserializeToken(JToken token)
        {
            switch (token)
            {
                case null:
                    return null;
                case JArray array:
                    var list = new List<object>();
                    foreach (var item in array)
                    {
                        var mapped = DeserializeArrayItem(item);
                        // Objects of an unrecognised type map to null and are dropped, so the list
                        // may be shorter than the array.
                        if (mapped != null)
                        {
                            list.Add(mapped);
                        }
                    }
                    return list;
                case JValue value:
                    return value.Value;
                default:
                    // A lone object becomes a single content part, or null when its type is not
                    // text or image.
                    return DeserializeArrayItem(token);
            }
        }

        private static object DeserializeArrayItem(JToken token)
        {
            if (token is null)
            {
                return null;
            }

            if (token is JValue valueToken)
            {
                return valueToken.Value;
            }

            if (!(token is JObject obj))
            {
                return null;
            }

            var type = GetPropertyValue(obj, "type");
            if (string.Equals(type, "text", StringComparison.OrdinalIgnoreCase))
            {
                return new TextChatContent
                {
                    Type = "text",
                    Text = GetPropertyValue(obj, "text"),
                    cache_control = GetPropertyToken(obj, "cache_control")?.ToObject<CacheControl>(),
                };
            }

            if (string.Equals(type, "image_url", StringComparison.OrdinalIgnoreCase))
            {
                return new ImageChatContent
                {
                    Type = "image_url",
                    ImageUrl = GetPropertyToken(obj, "image_url", "imageUrl", "ImageUrl")?.ToObject<ChatUrl>()
                };
            }

            return null;
        }

        private static string GetPropertyValue(JObject obj, params string[] propertyNames)
        {
            return GetPropertyToken(obj, propertyNames)?.ToString();
        }

        private static JToken GetPropertyToken(JObject obj, params string[] propertyNames)
        {
            if (obj == null || propertyNames == null || propertyNames.Length == 0)
            {
                return null;
            }

            foreach (var propertyName in propertyNames)
            {
                // Enumerable is called directly with a case-insensitive name match; the first
                // property that matches wins.
                var property = System.Linq.Enumerable.FirstOrDefault(
                    obj.Properties(),
                    candidate => string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                if (property != null)
                {
                    return property.Value;
                }
            }

            return null;
        }
    }
}
