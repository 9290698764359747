/*
 * Builds a tool's input schema from its parameters token. A non-object token yields a bare object
 * schema. Otherwise Normalize makes a recursive copy that drops null-valued properties and null
 * array elements and renames every default_value key to default at any depth. ToInputSchema then
 * forces type to object and strips properties and required when they carry nothing.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp
{
    /// <summary>
    /// Turns an Ollama-style JSON-Schema parameters block into the MCP tool inputSchema: an object schema
    /// with default_value renamed to default, null values dropped, and empty properties / required removed.
    /// </summary>
    public static class McpSchemaConverter
    {
        public static JObject ToInputSchema(JToken parameters)
        {
            JObject schema = parameters as JObject;
            if (schema == null)
            {
                return new JObject { ["type"] = "object" };
            }

            JObject normalized = (JObject)Normalize(schema);
            // Overwrites any type the input declared, so both branches return an object schema.
            normalized["type"] = "object";

            JObject properties = normalized["properties"] as JObject;
            // A missing, non-object or empty properties entry takes required with it, whatever
            // required lists.
            if (properties == null || !properties.HasValues)
            {
                normalized.Remove("properties");
                normalized.Remove("required");
            }
            else
            {
                JArray required = normalized["required"] as JArray;
                if (required != null && required.Count == 0)
                {
                    normalized.Remove("required");
                }
            }

            return normalized;
        }

        private static JToken Normalize(JToken token)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                JObject clean = new JObject();
                foreach (JProperty property in obj.Properties())
                {
                    if (property.Value == null || property.Value.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    // If an object holds both default and default_value, whichever comes later
                    // overwrites the other in the copy.
                    string name = property.Name == "default_value" ? "default" : property.Name;
                    clean[name] = Normalize(property.Value);
                }
                return clean;
            }

            JArray array = token as JArray;
            if (array != null)
            {
                return new JArray(array.Where(t => t != null && t.Type != JTokenType.Null).Select(Normalize));
            }

            // Primitives are cloned so the returned schema shares no tokens with the input.
            return token.DeepClone();
        }
    }
}
