/*
 * Identifies an item to remove by ID, database, language and optional version.
 */
namespace Ixrovik.Reviews
{
    public class ReviewRemovalItem
    {
        public string Id { get; set; }
        public string Database { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
    }
}
