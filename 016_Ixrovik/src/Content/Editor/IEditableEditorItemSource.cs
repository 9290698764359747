/*
 * Asynchronously loads an editor item model for a request; the result may be null.
 */
namespace Ixrovik.Content.Editor
{
    public interface IEditableEditorItemSource
    {
        Task<EditorItemSourceModel?> GetEditableItemAsync(
            EditorItemSourceRequest request,
            CancellationToken cancellationToken = default);
    }
}
