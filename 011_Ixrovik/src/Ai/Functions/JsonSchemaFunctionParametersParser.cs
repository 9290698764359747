/*
 * Turns a JSON Schema for tool input into GptFunctionParameters, whose top level is always of type
 * "object" with a properties map and a required list. Each property is converted recursively,
 * including nested `properties` and the object form of `items`. Defaults become CLR values and
 * enum values become strings. Parse never throws: a blank schema or any exception during parsing
 * or conversion yields empty parameters, plus a warning through the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Ixrovik.Ai.Clients;

namespace Ixrovik.Ai.Functions
{
    internal static class JsonSchemaFunctionParametersParser
    {
        /// <summary>
        /// Blank input returns the empty parameters without a warning; only parse or conversion
        /// failures call `warn`.
        /// </summary>
        public static GptFunctionParameters Parse(string rawSchema, Action<string> warn = null)
        {
            var functionParameters = CreateEmptyParameters();
            if (string.IsNullOrWhiteSpace(rawSchema))
                return functionParameters;

            try
            {
                // The conversion copies everything into CLR objects before the using disposes the
                // document, because JsonElements become unusable once it is disposed.
                using var schemaDocument = JsonDocument.Parse(rawSchema);
                return ConvertInputSchemaToGptFunctionParameters(schemaDocument.RootElement);
            }
            catch (Exception ex)
            {
                warn?.Invoke($"Failed to parse JavaScript Tool schema: {ex.Message}");
                return functionParameters;
            }
        }

        public static GptFunctionParameters ConvertInputSchemaToGptFunctionParameters(JsonElement inputSchema)
        {
            var functionParameters = CreateEmptyParameters();
            // Only undefined and null are screened here; other non-object roots make
            // TryGetProperty throw, which Parse turns into a warning.
            if (inputSchema.ValueKind == JsonValueKind.Undefined || inputSchema.ValueKind == JsonValueKind.Null)
                return functionParameters;

            if (inputSchema.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in propertiesElement.EnumerateObject())
                {
                    // A repeated property name overwrites the earlier one, because assignment goes
                    // through the indexer.
                    functionParameters.properties[property.Name] = ConvertToGptFunctionParameter(property.Value);
                }
            }

            // Blank names are skipped; duplicates are kept as they appear.
            if (inputSchema.TryGetProperty("required", out var requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var requiredValue in requiredElement.EnumerateArray())
                {
                    var propertyName = requiredValue.GetString();
                    if (!string.IsNullOrWhiteSpace(propertyName))
                    {
                        functionParameters.required.Add(propertyName);
                    }
                }
            }

            return functionParameters;
        }

        private static GptFunctionParameter ConvertToGptFunctionParameter(JsonElement element)
        {
            var parameter = new GptFunctionParameter();

            // `type` and `description` must be JSON strings or null; an array type such as
            // ["string","null"] makes GetString throw.
            if (element.TryGetProperty("type", out var typeElement))
            {
                parameter.type = typeElement.GetString();
            }

            if (element.TryGetProperty("description", out var descriptionElement))
            {
                parameter.description = descriptionElement.GetString();
            }

            if (element.TryGetProperty("default", out var defaultElement))
            {
                parameter.default_value = ConvertJsonValue(defaultElement);
            }

            if (element.TryGetProperty("enum", out var enumElement) && enumElement.ValueKind == JsonValueKind.Array)
            {
                parameter.Enum = new List<string>();
                foreach (var enumValue in enumElement.EnumerateArray())
                {
                    // Non-string enum members are stored as their raw JSON text, for example 3
                    // becomes "3", and blank strings are dropped.
                    var valueString = enumValue.ValueKind == JsonValueKind.String ? enumValue.GetString() : enumValue.ToString();
                    if (!string.IsNullOrWhiteSpace(valueString))
                    {
                        parameter.Enum.Add(valueString);
                    }
                }
            }

            // Only the single-schema object form of `items` is read; an array of item schemas is
            // ignored and leaves `items` null.
            if (element.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Object)
            {
                parameter.items = new ArrayItems();

                if (itemsElement.TryGetProperty("type", out var itemTypeElement))
                {
                    parameter.items.type = itemTypeElement.GetString();
                }

                if (itemsElement.TryGetProperty("required", out var itemRequiredElement) && itemRequiredElement.ValueKind == JsonValueKind.Array)
                {
                    parameter.items.required = ConvertRequiredList(itemRequiredElement);
                }

                if (itemsElement.TryGetProperty("enum", out var itemEnumElement) && itemEnumElement.ValueKind == JsonValueKind.Array)
                {
                    parameter.items.Enum = new List<string>();
                    foreach (var enumValue in itemEnumElement.EnumerateArray())
                    {
                        var valueString = enumValue.ValueKind == JsonValueKind.String ? enumValue.GetString() : enumValue.ToString();
                        if (!string.IsNullOrWhiteSpace(valueString))
                        {
                            parameter.items.Enum.Add(valueString);
                        }
                    }
                }

                if (itemsElement.TryGetProperty("properties", out var itemPropertiesElement) && itemPropertiesElement.ValueKind == JsonValueKind.Object)
                {
                    parameter.items.properties = new Dictionary<string, GptFunctionParameter>();
                    foreach (var property in itemPropertiesElement.EnumerateObject())
                    {
                        parameter.items.properties[property.Name] = ConvertToGptFunctionParameter(property.Value);
                    }
                }
            }

            // Nested object properties recurse through this same method, so schemas of any depth
            // are converted.
            if (element.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind == JsonValueKind.Object)
            {
                parameter.properties = new Dictionary<string, GptFunctionParameter>();
                foreach (var property in propertiesElement.EnumerateObject())
                {
                    parameter.properties[property.Name] = ConvertToGptFunctionParameter(property.Value);
                }
            }

            if (element.TryGetProperty("required", out var requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
            {
                parameter.required = ConvertRequiredList(requiredElement);
            }

            return parameter;
        }

        private static List<string> ConvertRequiredList(JsonElement requiredElement)
        {
            var requiredList = new List<string>();
            foreach (var requiredValue in requiredElement.EnumerateArray())
            {
                var propertyName = requiredValue.GetString();
                if (!string.IsNullOrWhiteSpace(propertyName))
                {
                    requiredList.Add(propertyName);
                }
            }

            return requiredList;
        }

        private static object ConvertJsonValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    // Integers come back as long, for example 5 becomes 5L, and fractions as
                    // double, for example 2.5. A number neither can hold is kept as its raw text;
                    // objects and arrays likewise become their JSON text.
                    if (element.TryGetInt64(out var longValue))
                        return longValue;
                    if (element.TryGetDouble(out var doubleValue))
                        return doubleValue;
                    return element.ToString();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    return null;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// A new instance on every call, so callers can fill its collections without touching any
        /// other result.
        /// </summary>
        private static GptFunctionParameters CreateEmptyParameters()
        {
            return new GptFunctionParameters
            {
                type = "object",
                properties = new Dictionary<string, GptFunctionParameter>(),
                required = new List<string>()
            };
        }
    }
}
