using Ixrovik.Settings;

namespace Ixrovik.Ai.Functions
{
    /// <summary>
    /// Resolves the runtime description shown to language models for a connected tool,
    /// preferring configured metadata and falling back to the implementation contract.
    /// </summary>
    internal static class ToolDescriptionResolver
    {
        /// <summary>
        /// Order is configured description, then the function's own Description, then Label, then
        /// Key; the result is null if all are missing.
        /// </summary>
        public static string Resolve(AgentToolConfig tool, IAgentFunction function)
        {
            if (!string.IsNullOrWhiteSpace(tool?.Description))
            {
                return tool.Description;
            }

            if (!string.IsNullOrWhiteSpace(function?.Description))
            {
                return function.Description;
            }

            return tool?.Label ?? tool?.Key;
        }
    }
}
