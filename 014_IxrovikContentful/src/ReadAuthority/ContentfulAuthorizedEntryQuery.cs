using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Query;


namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// The served face of entry querying under an authorization. Implements <see cref="IEntryQueryExtension"/> over the
/// authorized projection.
/// </summary>
internal sealed class ContentfulAuthorizedEntryQuery : IEntryQueryExtension
{
    private readonly ContentfulAuthorizedProjection _projection;

    /// <summary>Wrap <paramref name="projection"/>, the authorized face's shared state.</summary>
    public ContentfulAuthorizedEntryQuery(ContentfulAuthorizedProjection projection)
    {
        this._projection = projection;
    }

    /// <inheritdoc />
    public bool Serves(Guid scopeId)
    {
        // Guid.Empty names no scope, so it is refused before the projection is consulted.
        return scopeId != Guid.Empty && this._projection.ServesListing(scopeId);
    }

    /// <inheritdoc />
    public ContentQueryTypesResult? TypesBelow(Guid scopeId)
    {
        // A scope this face does not serve yields null rather than an empty result, so the caller
        // can tell "not mine" from "no types".
        if(!Serves(scopeId))
            return null;

        return this._projection.EntryTypes(scopeId);
    }

    /// <summary>
    /// Whether this projection lists paths.
    /// </summary>
    public bool ListsPaths => this._projection.ListsPaths;

    /// <inheritdoc />
    public async Task<ContentQueryResult?> EntriesAsync(ContentQueryRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // A request without a scope, or for an unserved one, answers null; the projection is only
        // queried for a scope this face owns.
        if(request.ScopeId is not { } scope || !Serves(scope))
            return null;

        // The prefetch hold below runs only after the query completes, so a cancelled or failed
        // query holds nothing.
        var result = await this._projection.QueryEntriesAsync(request, cancellationToken).ConfigureAwait(false);

        // Every entry in the answer is known to exist right now, so hold them for the builds that follow.
        ContentPrefetch.Hold(this._projection.Provenance.Mount.StoreId,
                             result.Rows.Select(row => row.Id));

        return result;
    }
}
