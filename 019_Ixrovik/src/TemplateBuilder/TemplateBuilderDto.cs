/*
 * Holds request shapes for building templates: create, load and update. Each one locates an item
 * through ItemDescriptor and describes fields grouped into named sections. A create request
 * targets a Parent and can also ask to open standard values. An update request targets an existing
 * Template and has no such flag.
 */
using Ixrovik.Operations;

namespace Ixrovik.TemplateBuilder
{
    [PreserveNames]
    public class TemplateBuilderFieldRequest
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Source { get; set; }
        public bool Shared { get; set; }
        public bool Unversioned { get; set; }
        public string Validation { get; set; }
        public string Title { get; set; }
        public string ShortDescription { get; set; }
        /// <summary>
        /// SortOrder is kept as a string rather than a number, so any parsing or ordering is left
        /// to the consumer.
        /// </summary>
        public string SortOrder { get; set; }
        public string DefaultValue { get; set; }
    }

    [PreserveNames]
    public class TemplateBuilderSectionRequest
    {
        public string Name { get; set; }
        /// <summary>
        /// Nothing here initializes this list, so it can be null when a request omits it.
        /// </summary>
        public System.Collections.Generic.List<TemplateBuilderFieldRequest> Fields { get; set; }
    }

    [PreserveNames]
    public class TemplateBuilderCreateRequest
    {
        public ItemDescriptor Parent { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Base templates are referenced by id strings, and no format is checked in these classes.
        /// </summary>
        public System.Collections.Generic.List<string> BaseTemplateIds { get; set; }
        public System.Collections.Generic.List<TemplateBuilderSectionRequest> Sections { get; set; }
        public bool CreateStandardValues { get; set; }
        public bool OpenStandardValues { get; set; }
    }

    [PreserveNames]
    public class TemplateBuilderLoadRequest
    {
        /// <summary>
        /// A load request carries only the descriptor of the template to read.
        /// </summary>
        public ItemDescriptor Template { get; set; }
    }

    [PreserveNames]
    public class TemplateBuilderUpdateRequest
    {
        public ItemDescriptor Template { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public System.Collections.Generic.List<string> BaseTemplateIds { get; set; }
        public System.Collections.Generic.List<TemplateBuilderSectionRequest> Sections { get; set; }
        public bool CreateStandardValues { get; set; }
    }
}
