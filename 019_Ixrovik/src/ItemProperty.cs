/*
 * A plain holder for a settable string key, label and value.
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
