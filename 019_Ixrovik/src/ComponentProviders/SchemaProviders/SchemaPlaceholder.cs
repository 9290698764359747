/*
 * Names a placeholder and lists its components, starting with an empty list.
 */
using System.Collections.Generic;

namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public class SchemaPlaceholder
    {
        public string Name { get; set; }
        public List<SchemaComponent> Components { get; set; } = new List<SchemaComponent>();
    }
}
