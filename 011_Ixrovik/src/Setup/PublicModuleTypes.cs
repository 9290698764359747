using System.Collections.Generic;

namespace Ixrovik.Setup
{
    /// <summary>
    /// A function tool of an MCP server.
    /// </summary>
    public class ToolFunctionDto
    {
        /// <summary>Function tool name.</summary>
        public string FunctionName { get; set; }

        /// <summary>Function tool description.</summary>
        public string Description { get; set; }

        /// <summary>Template id of the tool.</summary>
        public string TemplateId { get; set; }

        /// <summary>Id of the installed item, if installed.</summary>
        public string InstalledItemId { get; set; }

        /// <summary>Path of the installed item, if installed.</summary>
        public string InstalledItemPath { get; set; }

        /// <summary>The default folder name this tool is filed into.</summary>
        public string DefaultFolderName { get; set; }

        /// <summary>True when the tool is installed.</summary>
        public bool IsInstalled { get; set; }

        /// <summary>True when the tool needs configuration.</summary>
        public bool NeedsConfiguration { get; set; }

        /// <summary>Number of configurable fields of the tool.</summary>
        public int ConfigurableFieldCount { get; set; }

        /// <summary>Display name of the owning MCP server.</summary>
        public string ServerName { get; set; }
    }

    /// <summary>
    /// Result of the tool re-sync operation.
    /// </summary>
    public class UpdateToolsResult
    {
        /// <summary>Count of new tools discovered.</summary>
        public int NewToolsDiscoveredCount { get; set; }

        /// <summary>Names of new tools discovered.</summary>
        public List<string> ToolsDiscovered { get; set; } = new List<string>();

        /// <summary>Count of tools that were updated.</summary>
        public int UpdatedCount { get; set; }

        /// <summary>Any errors that occurred.</summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// Represents a request to set the default models.
    /// </summary>
    public class SetDefaultModelsRequest
    {
        /// <summary>The chat model ID to set as default.</summary>
        public string ChatModelId { get; set; }

        /// <summary>The image model ID to set as default.</summary>
        public string ImageModelId { get; set; }

        /// <summary>The reviewer model ID to set as default.</summary>
        public string ReviewerModelId { get; set; }
    }
}
