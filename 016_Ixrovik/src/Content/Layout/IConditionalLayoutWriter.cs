using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout;

/// <summary>
/// Optional layout-only write path for adapters whose recognized layout is
/// not simply the same document as the native revision payload.
/// Implementations own the adapter-specific merge/write and
/// must return a new native revision.
/// </summary>
public interface IConditionalLayoutWriter
{
    /// <summary>
    /// The write is conditional on expectedRevision, and the receipt carries the new native
    /// revision the implementation must produce.
    /// </summary>
    Task<ContentConditionalWriteReceipt> SetLayoutAsync(
        ContentEditCoordinate coordinate,
        LayoutDocument layout,
        string expectedRevision,
        CancellationToken cancellationToken = default);
}
