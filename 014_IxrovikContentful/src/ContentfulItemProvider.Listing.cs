using Ixrovik.Content;
using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful;

public sealed partial class ContentfulItemProvider
{
    /// <summary>
    /// Whether the indexed listing answers the scope for the actor: the media root and the root
    /// always, a content type's blocks folder, and any item the projection holds.
    /// </summary>
    internal bool ServesListing(ActingSubject actor, Guid scopeId)
    {
        if (_disposed || _snapshot is not { } snapshot || LinkedReadRefusalFor(actor) is not null)
        {
            return false;
        }

        if (scopeId == ContentfulIds.MediaRoot || scopeId == ContentfulIds.Root)
        {
            return true;
        }

        if (snapshot.ContentTypes.Any(type => ContentfulIds.BlocksFolder(type.Sys.Id) == scopeId))
        {
            return true;
        }

        EnsureAdmitted(actor, scopeId);
        return _snapshot?.GetNode(scopeId) is not null;
    }

    /// <summary>
    /// The entry types listed under one scope: the file kinds under the media root, every content
    /// type at the root, none below any other scope.
    /// </summary>
    internal ContentQueryTypesResult EntryTypesBelow(Guid scopeId)
    {
        if (scopeId == ContentfulIds.MediaRoot)
        {
            return ContentfulAssetListing.Kinds();
        }

        if (scopeId != ContentfulIds.Root || _snapshot is not { } snapshot)
        {
            return new ContentQueryTypesResult([], false);
        }

        return new ContentQueryTypesResult(
            snapshot.ContentTypes
                .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(type => type.Sys.Id, StringComparer.OrdinalIgnoreCase)
                .Select(type => new ContentQueryType(type.Sys.Id, type.Name, null))
                .ToArray(),
            false);
    }

    /// <summary>
    /// Lists the entries of one scope: from the held space when this mount holds all of it,
    /// otherwise through the actor's own reads of the space.
    /// </summary>
    internal Task<ContentQueryResult> QueryEntriesAsync(
        ActingSubject actor, ContentQueryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var snapshot = _snapshot ?? throw new InvalidOperationException("Contentful snapshot is not loaded.");
        if (HoldsWholeSpace)
        {
            return Task.FromResult(ContentfulHeldListing.Query(snapshot, request));
        }

        if (MountReads(actor, out var reads) is null || reads is null)
        {
            throw new ContentOperationRefusedException(ContentOperationRefusalReason.IdentityUnknown,
                LinkedReadRefusalFor(actor) ?? "This mount has no reads of the space for the acting subject.");
        }

        // Each snapshot read of the listing is taken while no projection edit runs.
        return ContentfulPersonEntryListing.QueryAsync(
            new ContentfulPersonEntryListing.Lease(StoreIdForIds, EnterRefreshWriteGate),
            reads,
            request,
            cancellationToken);
    }
}
