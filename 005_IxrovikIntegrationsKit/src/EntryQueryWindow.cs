using Ixrovik.Content;
using Ixrovik.Extensions.Query;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The window one entry query asks of a store: the scope it lists under, the offset it starts at and how many rows it
/// takes, read the same way by every integration that pages by offset.
/// </summary>
public sealed record EntryQueryWindow(Guid ScopeId, int Skip, int Take)
{
    /// <summary>The scope the query lists under.</summary>
    public Guid Scope => ScopeId;

    /// <summary>
    /// The window <paramref name="request"/> asks for, or null when it names no scope. The offset is the request's
    /// own offset cursor when it hands one back, else its skip; the take is <paramref name="defaultTake"/> when
    /// unset and never more than <paramref name="maxTake"/>.
    /// </summary>
    /// <exception cref="ContentQueryContinuationException">The request hands back a cursor the offset path never issued.</exception>
    public static EntryQueryWindow? Of(ContentQueryRequest request, int defaultTake, int maxTake)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.ScopeId is not { } scope) return null;
        int skip;
        if (string.IsNullOrEmpty(request.Continuation))
        {
            // A negative skip reads as the first page.
            skip = Math.Max(0, request.Skip);
        }
        else if (!ContentQueryContinuation.TryReadOffset(request.Continuation, out skip))
        {
            throw new ContentQueryContinuationException(request.Continuation);
        }
        var take = request.Take <= 0 ? defaultTake : Math.Min(request.Take, maxTake);
        return new EntryQueryWindow(scope, skip, take);
    }
}
