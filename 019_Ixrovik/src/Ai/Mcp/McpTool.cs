/*
 * Holds one tool's name, description and input schema. The values come either from a tools/list
 * response parsed by McpClient or, through FromItem, from a tool item's fields as written by
 * McpService.UpdateToolItem.
 */
namespace Ixrovik.Ai.Mcp
{
    using Sitecore.Data.Items;
    using System.Text.Json;

    public class McpTool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public JsonElement JsonSchema { get; set; }

        public static McpTool FromItem(Item item)
        {
            if (item == null) return null;

            // Reads the same "Shema" field that McpService writes.
            var schemaString = item["Shema"];
            JsonElement jsonElement = default;

            if (!string.IsNullOrEmpty(schemaString))
            {
                try
                {
                    using var doc = JsonDocument.Parse(schemaString);
                    // Clone keeps the schema valid after doc is disposed at the end of this block.
                    jsonElement = doc.RootElement.Clone();
                }
                catch
                {
                    // Ignore parsing errors silently
                }
            }

            // When the schema is empty or is not valid JSON, JsonSchema stays a default element
            // with ValueKind Undefined.
            return new McpTool
            {
                Name = item["Function Name"],
                Description = item["Description"],
                JsonSchema = jsonElement
            };
        }
    }
}
