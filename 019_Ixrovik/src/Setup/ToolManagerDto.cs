using System.Collections.Generic;

namespace Ixrovik.Setup
{
    /// <summary>
    /// DTO for a tool function response.
    /// </summary>
    public class ToolFunctionDto
    {
        public string FunctionName { get; set; }
        public string Description { get; set; }
        public string TemplateId { get; set; }
        public string DefaultFolderName { get; set; }
        public bool IsInstalled { get; set; }
        public string InstalledItemId { get; set; }
        public string InstalledItemPath { get; set; }
        public bool NeedsConfiguration { get; set; }
        /// <summary>
        /// Nothing here ties this count to NeedsConfiguration, so whoever fills the DTO sets both.
        /// </summary>
        public int ConfigurableFieldCount { get; set; }
        public string ServerName { get; set; }
    }

    /// <summary>
    /// Result of updating tools from the server.
    /// </summary>
    public class UpdateToolsResult
    {
        /// <summary>
        /// The counts are set by whoever fills the result. They are not derived from the list
        /// lengths below.
        /// </summary>
        public int NewToolsDiscoveredCount { get; set; }
        public int UpdatedCount { get; set; }
        /// <summary>
        /// Lists start empty rather than null, so callers can add to them directly and an empty
        /// result serializes as [] instead of null.
        /// </summary>
        public List<string> ToolsDiscovered { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// Field definition for tool configuration modal.
    /// </summary>
    public class ToolConfigurationDto
    {
        public string FunctionName { get; set; }
        public string ToolItemId { get; set; }
        /// <summary>
        /// Starts empty, so a tool with no configurable fields gives an empty Fields list rather
        /// than null.
        /// </summary>
        public List<ToolConfigFieldDto> Fields { get; set; } = new List<ToolConfigFieldDto>();
    }

    /// <summary>
    /// Individual configurable field for a tool.
    /// </summary>
    public class ToolConfigFieldDto
    {
        public string FieldName { get; set; }
        public string FieldType { get; set; } // "reference" or "validation"
        public string Description { get; set; } // e.g., "Folder for E-Mail items"
        public string Source { get; set; } // Rules path for validation field
        public bool IsRequired { get; set; }

        // Current value display
        public string CurrentValue { get; set; } // Item ID or Rule ID
        public string CurrentDisplayName { get; set; } // Friendly path display

        // Suggested value for configuration
        public string SuggestedValue { get; set; }
        public string SuggestedDisplayName { get; set; }
    }

    /// <summary>
    /// Request for batch applying tool configurations.
    /// </summary>
    public class ApplyToolConfigRequest
    {
        /// <summary>
        /// Function name to configure.
        /// </summary>
        public string FunctionName { get; set; }

        /// <summary>
        /// Dictionary of field values to apply.
        /// Key format: "{fieldName}" e.g. "reference-folder-1", "validation-rule-1"
        /// Value format: "{itemId}"
        /// </summary>
        public Dictionary<string, string> FieldValues { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Result of applying default models and tool configurations.
    /// </summary>
    public class ApplyDefaultsResult
    {
        /// <summary>
        /// ConfiguredCount is set separately from ConfiguredFunctions. SkippedCount has no matching
        /// list of names.
        /// </summary>
        public int ConfiguredCount { get; set; }
        public int SkippedCount { get; set; }
        public List<string> ConfiguredFunctions { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// Request to set default AI models.
    /// </summary>
    public class SetDefaultModelsRequest
    {
        /// <summary>
        /// Chat model ID to set as default.
        /// </summary>
        public string ChatModelId { get; set; }

        /// <summary>
        /// Image model ID to set as default.
        /// </summary>
        public string ImageModelId { get; set; }
    }
}
