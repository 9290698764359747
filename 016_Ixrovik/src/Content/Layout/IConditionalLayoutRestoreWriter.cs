/*
 * Restores one layout kind at an edit coordinate from an opaque preimage string, conditional on an
 * expected revision string.
 */
using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout;

public interface IConditionalLayoutRestoreWriter
{
    Task<ContentConditionalWriteReceipt> RestoreLayoutAsync(
        ContentEditCoordinate coordinate,
        LayoutKind kind,
        string expectedRevision,
        string opaquePreimage,
        CancellationToken cancellationToken = default);
}
