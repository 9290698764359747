using System.Text.Json.Serialization;
using Ixrovik.Operations;

namespace Ixrovik
{
    /// <summary>
    /// GraphQL field edit properties matching schema _FieldEditProperties.
    /// Maps CPT FieldReference and FieldDescriptor properties.
    /// </summary>
    public class GraphQLFieldEditProperies
    {
        public string Id { get; set; }                      // GraphQL schema: Id: String
        public string Type { get; set; }                     // GraphQL schema: Type: String
        public bool IsFallback { get; set; }                 // GraphQL schema: IsFallback: Boolean
        public bool IsStandardValue { get; set; }            // GraphQL schema: IsStandardValue: Boolean
        public int SortOrder { get; set; }                  // GraphQL schema: SortOrder: Int
        public string Section { get; set; }                 // GraphQL schema: Section: String
        public int SectionSortOrder { get; set; }            // GraphQL schema: SectionSortOrder: Int
        public string DisplayName { get; set; }              // GraphQL schema: DisplayName: String
        public string Name { get; set; }                    // GraphQL schema: Name: String
        public string RawValue { get; set; }                 // GraphQL schema: RawValue: String
        public object CustomProperties { get; set; }          // GraphQL schema: CustomProperties: JSON
        /// <summary>
        /// Carried verbatim, not parsed, so readers see the rule text exactly as authored.
        /// </summary>
        public string FormatInstructions { get; set; }       // CPT-original: field FormatInstructions rule text (pipe content) verbatim, so sidecar agents can distinguish an internal Link (doc:// or tool:// target) from an external one
        public ItemDescriptor Item { get; set; }
    }

    /// <summary>
    /// GraphQL field edit mode matching schema FieldEditMode.
    /// </summary>
    public class GraphQLFieldEditMode : GraphQLField
    {
        /// <summary>
        /// Serialized under "_editor" to match the schema's underscore-prefixed name.
        /// </summary>
        [JsonPropertyName("_editor")]
        public GraphQLFieldEditProperies Editor { get; set; }   // GraphQL schema: _Editor: Editor
    }
}
