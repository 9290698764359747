/*
 * Synchronously builds an editor item model for a request, or returns null.
 */
namespace Ixrovik.Content.Editor
{
    public interface IEditorItemSource
    {
        EditorItemSourceModel? GetItem(EditorItemSourceRequest request);
    }
}
