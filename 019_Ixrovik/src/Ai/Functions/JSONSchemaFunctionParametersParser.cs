/*
 * Turns a JSON Schema, given as text or as an element, into the GptFunctionParameters shape used
 * for function definitions. Parse parses the text with System.Text.Json and hands the root element
 * to ConvertInputSchemaToGptFunctionParameters. On blank input, or on any exception, it falls back
 * to an empty object schema. The converter reads the top-level "properties" and "required" keys.
 * ConvertToGptFunctionParameter recurses through nested "properties" and "items", and
 * ConvertJsonValue turns "default" values into plain .NET objects.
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
        /// warn is optional and is called with the failure message only when parsing or conversion
        /// throws.
        /// </summary>
        public static GptFunctionParameters Parse(string rawSchema, Action<string> warn = null)
        {
            var parameters = CreateEmptyParameters();
            // Null, empty or whitespace-only text returns the empty object schema without calling
            // warn.
            if (string.IsNullOrWhiteSpace(rawSchema))
            {
                return parameters;
            }

            try
            {
                // Returning inside the using block works because the result holds only strings,
                // numbers and booleans taken out of the document, never JsonElement values that
                // would be invalid after disposal.
                using (var doc = JsonDocument.Parse(rawSchema))
                {
                    return ConvertInputSchemaToGptFunctionParameters(doc.RootElement);
                }
            }
            catch (Exception ex)
            {
                warn?.Invoke("Failed to parse JavaScript Tool schema: " + ex.Message);
                return parameters;
            }
        }

        /// <summary>
        /// The result's type is always "object", because the input's own "type" is never read. An
        /// undefined or null element yields the empty schema.
        /// </summary>
        public static GptFunctionParameters ConvertInputSchemaToGptFunctionParameters(JsonElement inputSchema)
        {
            var parameters = CreateEmptyParameters();
            if (inputSchema.ValueKind == JsonValueKind.Undefined || inputSchema.ValueKind == JsonValueKind.Null)
            {
                return parameters;
            }

            if (inputSchema.TryGetProperty("properties", out var propertiesElement) && propertiesElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in propertiesElement.EnumerateObject())
                {
                    // Assigning through the indexer means a repeated property name keeps its last
                    // definition instead of throwing.
                    parameters.properties[property.Name] = ConvertToGptFunctionParameter(property.Value);
                }
            }

            if (inputSchema.TryGetProperty("required", out var requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var requiredItem in requiredElement.EnumerateArray())
                {
                    // GetString returns null for a JSON null, which the check below skips, and
                    // throws for numbers and other non-string kinds. Names are not checked against
                    // "properties", and duplicates are kept.
                    var requiredName = requiredItem.GetString();
                    if (!string.IsNullOrWhiteSpace(requiredName))
                    {
                        parameters.required.Add(requiredName);
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Copies only type, description, default, enum, items and nested properties; keys such as
        /// a nested "required" are not carried over. A "type" given as an array makes GetString
        /// throw.
        /// </summary>
        private static GptFunctionParameter ConvertToGptFunctionParameter(JsonElement element)
        {
            var parameter = new GptFunctionParameter();

            if (element.TryGetProperty("type", out var typeElement))
                parameter.type = typeElement.GetString();

            if (element.TryGetProperty("description", out var descriptionElement))
                parameter.description = descriptionElement.GetString();

            if (element.TryGetProperty("default", out var defaultElement))
                parameter.default_value = ConvertJsonValue(defaultElement);

            if (element.TryGetProperty("enum", out var enumElement) && enumElement.ValueKind == JsonValueKind.Array)
            {
                parameter.Enum = new List<string>();
                foreach (var enumValue in enumElement.EnumerateArray())
                {
                    // Non-string enum values keep their JSON text, so 2 becomes "2". A null
                    // value's text is empty, so the check below drops it.
                    var stringValue = enumValue.ValueKind == JsonValueKind.String
                        ? enumValue.GetString()
                        : enumValue.ToString();
                    if (!string.IsNullOrWhiteSpace(stringValue))
                    {
                        parameter.Enum.Add(stringValue);
                    }
                }
            }

            // Only an object-valued "items" is read. Its type, enum and properties are converted
            // the same way as a parameter's, recursing for each item property.
            if (element.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Object)
            {
                parameter.items = new ArrayItems();
                if (itemsElement.TryGetProperty("type", out var itemsTypeElement))
                    parameter.items.type = itemsTypeElement.GetString();

                if (itemsElement.TryGetProperty("enum", out var itemsEnumElement) && itemsEnumElement.ValueKind == JsonValueKind.Array)
                {
                    parameter.items.Enum = new List<string>();
                    foreach (var enumValue in itemsEnumElement.EnumerateArray())
                    {
                        var stringValue = enumValue.ValueKind == JsonValueKind.String
                            ? enumValue.GetString()
                            : enumValue.ToString();
                        if (!string.IsNullOrWhiteSpace(stringValue))
                        {
                            parameter.items.Enum.Add(stringValue);
                        }
                    }
                }

                if (itemsElement.TryGetProperty("properties", out var itemsPropertiesElement) && itemsPropertiesElement.ValueKind == JsonValueKind.Object)
                {
                    parameter.items.properties = new Dictionary<string, GptFunctionParameter>();
                    foreach (var itemProperty in itemsPropertiesElement.EnumerateObject())
                    {
                        parameter.items.properties[itemProperty.Name] = ConvertToGptFunctionParameter(itemProperty.Value);
                    }
                }
            }

            if (element.TryGetProperty("properties", out var nestedPropertiesElement) && nestedPropertiesElement.ValueKind == JsonValueKind.Object)
            {
                parameter.properties = new Dictionary<string, GptFunctionParameter>();
                foreach (var property in nestedPropertiesElement.EnumerateObject())
                {
                    parameter.properties[property.Name] = ConvertToGptFunctionParameter(property.Value);
                }
            }

            return parameter;
        }

        /// <summary>
        /// Numbers try Int64 first, so 5 returns a long and 5.5 returns a double; a number that
        /// fits neither comes back as its raw text. Objects and arrays also come back as raw JSON
        /// text.
        /// </summary>
        private static object ConvertJsonValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    if (element.TryGetInt64(out var longValue))
                        return longValue;
                    if (element.TryGetDouble(out var doubleValue))
                        return doubleValue;
                    return element.ToString();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Each call creates a new instance with non-null collections, so callers can add to
        /// properties and required directly.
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
