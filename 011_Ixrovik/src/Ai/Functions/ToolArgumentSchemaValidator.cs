/*
 * Checks a model-generated argument string against a flat schema made of a list of required
 * property names and a map from property name to a JSON-schema type name. Validate parses the
 * string into a JObject, checks every required property first, then checks types, and returns the
 * first failure message or Valid. Property lookups ignore case. Only top-level properties are
 * examined; array elements and nested object members are never checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Tool-call argument validation results.
    /// </summary>
    public sealed class ToolArgumentValidationResult
    {
        /// <summary>
        /// IsValid defaults to false, so Invalid only needs to set the Error message.
        /// </summary>
        public bool IsValid { get; private set; }

        public string Error { get; private set; }

        public static ToolArgumentValidationResult Valid()
        {
            return new ToolArgumentValidationResult { IsValid = true };
        }

        public static ToolArgumentValidationResult Invalid(string error)
        {
            return new ToolArgumentValidationResult { Error = error };
        }
    }

    /// <summary>
    /// Small JSON-schema compatible validator for generated AI tool arguments.
    /// </summary>
    public static class ToolArgumentSchemaValidator
    {
        public static ToolArgumentValidationResult Validate(
            string argumentsJson,
            IEnumerable<string> requiredProperties,
            IReadOnlyDictionary<string, string> propertyTypes)
        {
            JObject arguments;
            try
            {
                // Blank or null input becomes an empty object, which passes unless some property
                // is required. JSON that is not an object, such as "[1]", makes JObject.Parse
                // throw and is reported as a parse failure.
                arguments = string.IsNullOrWhiteSpace(argumentsJson)
                    ? new JObject()
                    : JObject.Parse(argumentsJson);
            }
            catch (Exception ex)
            {
                return ToolArgumentValidationResult.Invalid("arguments must be a JSON object (" + ex.Message + ")");
            }

            // A required property fails if it is absent or explicitly null; for example,
            // {"merge":null} gives "missing required property 'merge'". Blank names in the
            // required list are skipped.
            foreach (var property in requiredProperties ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(property))
                {
                    continue;
                }

                var token = arguments.Property(property, StringComparison.OrdinalIgnoreCase);
                if (token == null || token.Value.Type == JTokenType.Null)
                {
                    return ToolArgumentValidationResult.Invalid("missing required property '" + property + "'");
                }
            }

            foreach (var property in propertyTypes ?? new Dictionary<string, string>())
            {
                var token = arguments.Property(property.Key, StringComparison.OrdinalIgnoreCase);
                // Type checks apply only to properties that are present and non-null and that have
                // a non-blank expected type, so optional properties may be omitted.
                if (token == null || token.Value.Type == JTokenType.Null || string.IsNullOrWhiteSpace(property.Value))
                {
                    continue;
                }

                if (!MatchesType(token.Value, property.Value))
                {
                    return ToolArgumentValidationResult.Invalid(
                        "property '" + property.Key + "' must be " + property.Value);
                }
            }

            return ToolArgumentValidationResult.Valid();
        }

        /// <summary>
        /// The expected type name is trimmed and lower-cased before matching. Any unrecognised
        /// name, or an empty one, matches every token.
        /// </summary>
        private static bool MatchesType(JToken token, string expectedType)
        {
            switch ((expectedType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "string":
                    return token.Type == JTokenType.String;
                case "boolean":
                    return token.Type == JTokenType.Boolean;
                case "integer":
                    return token.Type == JTokenType.Integer;
                case "number":
                    // When parsed this way, 3 is an Integer token and 3.0 or 3.5 are Float tokens.
                    // So 3.0 fails "integer" but passes "number".
                    return token.Type == JTokenType.Integer || token.Type == JTokenType.Float;
                case "array":
                    return token.Type == JTokenType.Array;
                case "object":
                    return token.Type == JTokenType.Object;
                default:
                    return true;
            }
        }
    }
}
