/*
 * Holds one item property as plain key, label and value strings.
 */
namespace Ixrovik
{
    public class ItemProperty
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }
}
