using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;
using System;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Contentful entry-query extension: per-mount indexed listing.
/// </summary>
/// <remarks>
/// Reads run through the wrapped read channel: for a mount accessor, the
/// mount's own read lifetime; for a bare provider, the caller's context.
/// A listing for a scope the wrapped provider does not serve reads as
/// "no answer" (`null`), never a partial result.
/// </remarks>
public sealed class ContentfulEntryQuery : IEntryQueryExtension, IContentExtension
{
    /// <summary>
    /// Object-typed so one delegate can carry any result type for Read&lt;T&gt;.
    /// </summary>
    private readonly Func<Func<ContentfulItemProvider, object?>, object?> _read;
    private readonly Func<Func<ContentfulItemProvider, Task<ContentQueryResult?>>, Task<ContentQueryResult?>> _readAsync;

    private ContentfulEntryQuery(
        Func<Func<ContentfulItemProvider, object?>, object?> read,
        Func<Func<ContentfulItemProvider, Task<ContentQueryResult?>>, Task<ContentQueryResult?>> readAsync)
    {
        _read = read;
        _readAsync = readAsync;
    }

    /// <summary>
    /// Wraps a mount accessor so its listing reads run through the mount's
    /// declared read lifetime.
    /// </summary>
    public static ContentfulEntryQuery Over(IContentfulMountAccessor mount)
    {
        ArgumentNullException.ThrowIfNull(mount);
        return new ContentfulEntryQuery(
            action => mount.Read(action),
            action => mount.ReadAsync(action));
    }

    /// <summary>
    /// Wraps a provider instance directly; reads run on the caller's own context.
    /// </summary>
    public static ContentfulEntryQuery Over(ContentfulItemProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // A bare provider has no read lifetime, so both channels invoke the action directly on the
        // caller's context.
        return new ContentfulEntryQuery(
            action => action(provider),
            action => action(provider));
    }

    /// <summary>Whether the wrapped provider serves the listing scope.</summary>
    public bool Serves(Guid scopeId)
        => scopeId != Guid.Empty
           && Read(provider => provider.ServesListing(provider.MountActor, scopeId));

    /// <summary>
    /// The indexed entry types below one listing scope, or `null` when the
    /// scope is empty or not served.
    /// </summary>
    public ContentQueryTypesResult? TypesBelow(Guid scopeId)
        => scopeId == Guid.Empty
            ? null
            : Read(provider => provider.ServesListing(provider.MountActor, scopeId)
                ? provider.EntryTypesBelow(scopeId)
                : null);

    /// <summary>
    /// This extension answers the indexed entry listing scope only and does
    /// not answer path walks.
    /// </summary>
    public bool ListsPaths => false;

    /// <summary>
    /// Answers the indexed-entry listing scope for the wrapped provider and
    /// holds the listed row ids for prefetch. Returns `null` when the request
    /// has no scope or the scope is not served.
    /// </summary>
    public Task<ContentQueryResult?> EntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once before any read; after that, only the provider query
        // receives the token.
        cancellationToken.ThrowIfCancellationRequested();
        // A missing or empty scope id returns null without entering the read channel, so the mount
        // is never touched.
        if (request.ScopeId is not { } scope || scope == Guid.Empty)
        {
            return Task.FromResult<ContentQueryResult?>(null);
        }

        // The served check, the query and the prefetch hold all run inside one read call, so a
        // mount accessor keeps them under a single read lifetime.
        return _readAsync(async provider =>
        {
            // An unserved scope yields null rather than an empty result, so callers can tell "no
            // answer" from "no rows".
            if (!provider.ServesListing(provider.MountActor, scope))
            {
                return null;
            }

            var result = await provider.QueryEntriesAsync(provider.MountActor, request, cancellationToken)
                .ConfigureAwait(false);
            // Row ids are held for prefetch only when the provider has a store binding with a
            // store id; otherwise the result is returned without holding anything.
            if (provider.StoreBinding?.StoreId is { } storeId)
            {
                ContentPrefetch.Hold(storeId, result.Rows.Select(row => row.Id));
            }

            return result;
        });
    }

    /// <summary>
    /// Boxes the result through the object-typed read channel and casts it back; the null-forgiving
    /// cast lets a null reference result through as null.
    /// </summary>
    private T Read<T>(Func<ContentfulItemProvider, T> action)
        => (T)_read(provider => action(provider))!;
}
