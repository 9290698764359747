/*
 * Carries one component's details as providers return them: id, name, type, data source item and
 * shared flag, placeholder, and the layout item, layout field, rendering item and rendering
 * definition behind it.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Layouts;

namespace Ixrovik.ComponentProviders
{
    public class ComponentData
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }

        public Item DataSourceItem { get; set; }
        public bool IsShared { get; set; }
        
        public string Placeholder { get; set; }

        public Item LayoutItem { get; set; }

        public ID LayoutFieldId { get; set; }

        public Item RenderingItem { get; set; }

        public RenderingDefinition RenderingDefinition { get; set; }
    }
}
