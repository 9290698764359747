/*
 * Sets a layout while deleting leaves, and restores a leaf from a root restore request. Each call
 * is asynchronous and returns its own result type.
 */
namespace Ixrovik.Content.Layout;

public interface IConditionalLayoutLeafDeleteWriter
{
    Task<ContentLayoutLeafDeleteResult> SetLayoutAndDeleteLeavesAsync(
        Ixrovik.Operations.ContentLayoutLeafDeleteRequest request,
        CancellationToken cancellationToken = default);

    Task<ContentConditionalWriteReceipt> RestoreLeafAsync(
        ContentRootRestoreRequest request,
        CancellationToken cancellationToken = default);
}
