namespace Ixrovik.TreeIndicators;

/// <summary>
/// Optional capability for indicator providers that resolve via a named data store.
/// The query loop calls AnswersStore once per store id and caches the result, so
/// the alternative query (e.g. a paired source/destination store) runs only for
/// the trees it actually answers and the primary read can dedupe to it.
/// </summary>
public interface IStoreScopedIndicatorProvider
{
    /// <summary>
    /// Must be the same for a given store id, because the query loop caches the first answer per
    /// store.
    /// </summary>
    bool AnswersStore(string storeId);
}
