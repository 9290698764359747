/*
 * Asynchronously reads an editable snapshot of one layout kind at an edit coordinate.
 */
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout;

public interface IEditableLayoutReader
{
    Task<ContentEditableLayoutSnapshot> GetEditableLayoutAsync(
        ContentEditCoordinate coordinate,
        LayoutKind kind,
        CancellationToken cancellationToken = default);
}
