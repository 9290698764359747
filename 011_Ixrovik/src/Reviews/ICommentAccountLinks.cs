namespace Ixrovik.Reviews;

/// <summary>
/// What one store's comments can recognise of reviewer accounts.
/// </summary>
public interface ICommentAccountLinks
{
    /// <summary>
    /// Answers per store, since each store recognises accounts differently.
    /// </summary>
    Task<CommentAccountLink> ForStoreAsync(string storeId, CancellationToken cancellationToken);
}
