/*
 * Per-placeholder settings, holding only whether the placeholder is editable.
 */
namespace Ixrovik.ComponentProviders
{
    public class PlaceholderSettings
    {
        public bool IsEditable { get; set; }
    }
}
