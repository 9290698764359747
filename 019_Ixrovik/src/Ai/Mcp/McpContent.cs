using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrovik.Ai.Mcp
{
    /// <summary>
    /// Represents a content item in MCP (Model Context Protocol) response.
    /// </summary>
    public class McpContent
    {
        /// <summary>
        /// The type of content (e.g., "text", "image", "data").
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// The text content, if this is a text-type content item.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        /// The data content as a JSON element, if this is a data-type content item.
        /// </summary>
        public JsonElement? Data { get; set; }

        /// <summary>
        /// Returns a string representation of the content, prioritizing text, then data.
        /// </summary>
        /// <returns>A string representation of the content.</returns>
        public override string ToString()
        {
            // An empty Text falls through to Data, so "" with data present returns the data's JSON
            // text.
            if (!string.IsNullOrEmpty(Text))
                return Text;
            if (Data is not null)
                return Data.Value.ToString();

            // Never null: content with neither text nor data renders as an empty string.
            return string.Empty;
        }
    }
}
