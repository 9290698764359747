/*
 * JSON shapes returned to the agent for a rendering host page lookup. Their lower camelCase
 * property names are fixed by JsonProperty, so renaming a C# property leaves the wire format
 * unchanged.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixrovik.Ai
{
    /// <summary>
    /// Read-only rendering host/source path context resolved from the agent's browser-bound page coordinate.
    /// </summary>
    [PreserveNames]
    public class RenderingHostSourceContext
    {
        /// <summary>
        /// Stays null until the page item is resolved.
        /// </summary>
        [JsonProperty("pageItem")]
        public RenderingHostPageContext PageItem { get; set; }

        [JsonProperty("siteName")]
        public string SiteName { get; set; }

        [JsonProperty("applicationUrl")]
        public string ApplicationUrl { get; set; }

        [JsonProperty("renderingHostName")]
        public string RenderingHostName { get; set; }

        [JsonProperty("renderingHostSource")]
        public string RenderingHostSource { get; set; }

        /// <summary>
        /// Holds the normalised, confinement-checked path. It stays null when the configured value
        /// fails those checks, while ConfiguredSourceRootPath keeps the raw value.
        /// </summary>
        [JsonProperty("sourceRootPath")]
        public string SourceRootPath { get; set; }

        [JsonProperty("configuredSourceRootPath")]
        public string ConfiguredSourceRootPath { get; set; }

        [JsonProperty("matchedSourceKey")]
        public string MatchedSourceKey { get; set; }

        /// <summary>
        /// Is "default" when the path came from a single-path fallback rather than a keyed
        /// override.
        /// </summary>
        [JsonProperty("matchedSourceKeyType")]
        public string MatchedSourceKeyType { get; set; }

        /// <summary>
        /// Names where the path came from: "environment:" or "setting:" followed by the variable or
        /// setting name, or "connection-string:ixrovik.host." plus a host name.
        /// </summary>
        [JsonProperty("sourcePathSource")]
        public string SourcePathSource { get; set; }

        [JsonProperty("readAllowanceGranted")]
        public bool ReadAllowanceGranted { get; set; }

        /// <summary>
        /// Starts empty so the resolver can append without a null check; a partial result carries
        /// the reason it stopped here.
        /// </summary>
        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// A ready-made call the agent can make to request write access to the source root.
        /// </summary>
        [JsonProperty("recommendedWriteAllowance")]
        public RenderingHostWriteAllowanceRecommendation RecommendedWriteAllowance { get; set; }
    }

    [PreserveNames]
    public class RenderingHostPageContext
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }
    }

    [PreserveNames]
    public class RenderingHostWriteAllowanceRecommendation
    {
        [JsonProperty("functionName")]
        public string FunctionName { get; set; }

        [JsonProperty("arguments")]
        public RenderingHostWriteAllowanceArguments Arguments { get; set; }
    }

    [PreserveNames]
    public class RenderingHostWriteAllowanceArguments
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("operationTypes")]
        public List<string> OperationTypes { get; set; }
    }
}
