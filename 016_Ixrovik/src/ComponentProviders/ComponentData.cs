using Newtonsoft.Json;
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.ComponentProviders
{
    /// <summary>
    /// A plain settable shape with no validation; every member may be unset.
    /// </summary>
    public class ComponentData
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public ContentItemReference? DataSourceItem { get; set; }
        public bool IsShared { get; set; }
        public bool HasPersonalization { get; set; }
        public string? Placeholder { get; set; }
        public ContentItemReference? LayoutItem { get; set; }
        public LayoutKind? LayoutKind { get; set; }
        public Guid? LayoutFieldId { get; set; }
        public ContentItemReference? RenderingItem { get; set; }
        public ComponentPresentationData? RenderingDefinition { get; set; }

        /// <summary>
        /// The name under which the component's rendering method is registered, when the
        /// provider knows one.
        /// </summary>
        public string? RegisteredMethodName { get; set; }

        /// <summary>
        /// Whether the component comes from a partial design rather than from the page itself.
        /// </summary>
        public bool IsPartialDesign { get; set; }

        /// <summary>
        /// Extra provider-specific values for the component, passed through to the editor as-is.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
