/*
 * Describes one component placed on a page, as sent to the client. It holds identifiers, the
 * placeholder it sits in, references to its rendering and datasource items, and flags for sharing,
 * personalization and partial design. It also carries optional page-template data and a string
 * metadata map. Nullable members stay null when the producer does not fill them.
 */
using Newtonsoft.Json;
using Ixrovik.ComponentProviders;
using Ixrovik.Operations;
using System;

namespace Ixrovik.Models
{
    [PreserveNames]
    public class PageComponentDto
    {
        public string Id { get; set; } = null!;

        public string? UniqueId { get; set; }

        public string? ComponentId { get; set; }

        public string Name { get; set; } = null!;

        public string Type { get; set; } = null!;

        public string? RegisteredMethodName { get; set; }

        public string? Placeholder { get; set; }

        public ContentItemReference? RenderingItem { get; set; }

        public ContentItemReference? DataSourceItem { get; set; }

        /// <summary>
        /// Uses ItemDescriptor, whereas DataSourceItem above uses ContentItemReference; the two are
        /// separate properties and are set independently.
        /// </summary>
        public ItemDescriptor? VersionedDataSourceItem { get; set; }

        /// <summary>
        /// Only DataSourceReference is omitted from Newtonsoft output when null; the other nullable
        /// members here are written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? DataSourceReference { get; set; }

        public string? RenderingItemId { get; set; }

        public string? RenderingItemName { get; set; }

        public bool IsShared { get; set; }

        public bool HasPersonalization { get; set; }

        public ComponentPresentationData? PageTemplateRendering { get; set; }

        public bool IsPartialDesign { get; set; }

        /// <summary>
        /// Both keys and values are strings, so any structured data must be flattened into text
        /// before it goes here.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
