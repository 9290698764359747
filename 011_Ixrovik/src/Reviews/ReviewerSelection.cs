/*
 * Selects an item by ID, database, language and an optional version number.
 */
namespace Ixrovik.Reviews
{
    public class ReviewerSelection
    {
        public string Id { get; set; }
        public string Database { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
    }
}
