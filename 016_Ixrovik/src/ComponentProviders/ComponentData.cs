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
    }
}
