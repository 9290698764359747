using System.Text.Json;

namespace Ixrovik
{
    /// <summary>
    /// Represents a GraphQL field with raw value.
    /// </summary>
    public class GraphQLField
    {
        /// <summary>
        /// Holds the field's raw value as-is; type depends on the field.
        /// </summary>
        public object Value { get; set; }
    }
}
