using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Reviews;

/// <summary>
/// Asks the registered <see cref="ICommentAccountLinks"/> in turn which system a store's comments
/// belong to; a provider that does not serve the store answers null and the next is asked.
/// </summary>
public static class CommentAccountLinks
{
    /// <summary>The first non-null answer, or null when no provider serves the store.</summary>
    public static async Task<CommentAccountLink?> ForStoreAsync(string storeId, CancellationToken cancellationToken = default)
    {
        var all = Ixrovik.DependencyInjection.ServiceLocator.ServiceProvider?
                      .GetService(typeof(IEnumerable<ICommentAccountLinks>))
                  as IEnumerable<ICommentAccountLinks>;
        if (all == null)
            return null;

        foreach (var links in all)
        {
            var link = await links.ForStoreAsync(storeId, cancellationToken).ConfigureAwait(false);
            if (link != null)
                return link;
        }

        return null;
    }
}
