namespace Ixrovik.Ai.Mcp
{
    public class McpTool
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public System.Text.Json.JsonElement JsonSchema { get; set; }

        /// <summary>
        /// Builds a tool's authored form from the typed settings document that stores it: the
        /// name, the description, and the stored JSON schema text parsed into an element.
        /// <para>
        /// The document keeps the schema as text, so the element is parsed here, where the
        /// tool is consumed. Unparseable schema text leaves an undefined element — the tool
        /// still reaches the model, just without argument descriptions.
        /// </para>
        /// </summary>
        public static McpTool FromConfig(Ixrovik.Settings.AgentToolConfig config)
        {
            if (config is null) return null;

            var schemaJson = config.McpSchemaJson;
            var schema = default(System.Text.Json.JsonElement);
            // A null or empty stored schema skips parsing and also yields an undefined element.
            if (!string.IsNullOrEmpty(schemaJson))
            {
                try
                {
                    using (var document = System.Text.Json.JsonDocument.Parse(schemaJson))
                    {
                        // Clone is needed because the root element belongs to the document
                        // disposed just after this; without it the element would be unusable.
                        schema = document.RootElement.Clone();
                    }
                }
                catch
                {
                    // Unparseable schema text: the tool ships without an argument schema.
                }
            }

            return new McpTool
            {
                Name = config.FunctionName,
                Description = config.Description,
                JsonSchema = schema
            };
        }
    }
}
