using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Ixrovik.Operations
{
    /// <summary>
    /// The single place the pre-async backend editor contract is consumed where the executing
    /// context cannot be made async. It carries no policy: the resource gate
    /// (<c>EditorResourcePolicyGate</c>) sits under it unchanged, which is why this bridge can be
    /// removed wholesale once those callers (datasource pickers, the deferred wizard steps) become
    /// async (DEBT-118).
    /// </summary>
    public static class ListingBridge
    {
        public static T Wait<T>(Task<T> listing)
        {
            // Blocks the calling thread until the task finishes; ConfigureAwait(false) keeps the
            // continuation off any captured context, and GetResult rethrows the task's own
            // exception rather than an AggregateException.
            return listing.ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
