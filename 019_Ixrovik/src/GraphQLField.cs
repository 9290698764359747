/*
 * Shapes for a field value sent over GraphQL. GraphQLFieldEditMode adds editing metadata to the
 * plain value, such as type, section, sort order, raw value and the owning item.
 */
using System;
using System.Text.Json.Serialization;

namespace Ixrovik
{
    public class GraphQLField
    {
        public object Value { get; set; }
    }

    public class GraphQLFieldEditProperies
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public bool IsFallback { get; set; }
        public bool IsStandardValue { get; set; }
        public int SortOrder { get; set; } = 0;
        public string Section {  get; set; }
        public int SectionSortOrder { get; set; } = 0;
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string RawValue { get; set; }
        public object CustomProperties { get; set; }
        public string FormatInstructions { get; set; }
        public Ixrovik.Operations.ItemDescriptor Item { get; set; }
    }

    public class GraphQLFieldEditMode : GraphQLField
    {
        /// <summary>
        /// This is a System.Text.Json attribute, so the "_editor" name applies only when that
        /// serializer writes or reads the object.
        /// </summary>
        [JsonPropertyName("_editor")]
        public GraphQLFieldEditProperies Editor { get; set; }
    }

}
