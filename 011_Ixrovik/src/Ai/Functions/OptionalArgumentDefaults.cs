/*
 * Removes optional arguments with empty values from a JSON argument string, using a function
 * schema to decide which keys are optional. The original string is returned unchanged whenever
 * there is nothing to do or the input cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    public static class OptionalArgumentDefaults
    {
        /// <summary>
        /// Only top-level keys that the schema declares and does not require are removed. Schema
        /// properties {title, targetId} with title required turn {"title":"Hi","targetId":"
        /// ","extra":""} into {"title":"Hi","extra":""}.
        /// </summary>
        public static string WithoutEmptyOptionals(string arguments, GptFunctionParameters schema)
        {
            if (string.IsNullOrWhiteSpace(arguments) || schema?.properties == null || schema.properties.Count == 0)
            {
                return arguments;
            }

            JObject jsonObject;
            try
            {
                // Duplicate keys make parsing throw, so such input is returned untouched rather
                // than trimmed.
                jsonObject = JObject.Parse(arguments, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            }
            catch (Exception)
            {
                return arguments;
            }

            // Comparison is ordinal, so a required name matches only with exact case.
            var requiredProperties = new HashSet<string>(schema.required ?? new List<string>(), StringComparer.Ordinal);
            // The list is built before removal, because removing properties while enumerating
            // Properties() would change the collection being walked.
            var emptyOptionals = jsonObject
                .Properties()
                .Where(property =>
                    schema.properties.ContainsKey(property.Name) &&
                    !requiredProperties.Contains(property.Name) &&
                    IsEmpty(property.Value))
                .ToList();

            if (emptyOptionals.Count == 0)
            {
                return arguments;
            }

            foreach (var property in emptyOptionals)
            {
                property.Remove();
            }

            // regenerate compact JSON (no extra whitespace)
            return jsonObject.ToString(Formatting.None);
        }

        /// <summary>
        /// Null, JSON null, undefined, whitespace-only strings, and empty arrays or objects count
        /// as empty. Numbers, booleans (including 0 and false) and [null] do not.
        /// </summary>
        public static bool IsEmpty(JToken token)
        {
            if (token == null) return true;
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return true;
                case JTokenType.String:
                    return string.IsNullOrWhiteSpace(token.Value<string>());
                case JTokenType.Array:
                    return !token.HasValues;
                case JTokenType.Object:
                    return !token.HasValues;
                default:
                    return false;
            }
        }
    }
}
