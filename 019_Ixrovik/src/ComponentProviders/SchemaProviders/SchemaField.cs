/*
 * Describes one schema field by its ID, name and type.
 */
namespace Ixrovik.ComponentProviders.SchemaProviders
{
    public class SchemaField
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
