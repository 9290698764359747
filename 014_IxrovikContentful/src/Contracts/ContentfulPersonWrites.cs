/*
 * Supplies a person-bound set of Contentful extensions on top of the base projection writes, which
 * receive the content backend. The constructor stores a provider, the acting person and a
 * version-history extension, and rejects null for each of those three. Undo notices and thumbnail
 * addresses go to the provider. Version listing, reading and restoring are forwarded unchanged to
 * the wrapped history extension, using the person passed in each call rather than the stored one.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;
using Ixrovik.Extensions.Revisions;
using Ixrovik.Extensions.Structure;
using Ixrovik.Integrations.Kit;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The managed person's Contentful contract, extension supplier to the typed face
/// through the internal interfaces only: the presentation thumbnail seam and the
/// revisions version history (#ct-82jf).
/// </summary>
public sealed class ContentfulPersonWrites : ProjectionWrites,
    IDeletionUndoExtension,
    IContentExtension
    , IThumbnailAddressExtension, IVersionHistoryExtension
{
    /// <summary>
    /// Answers both the deletion-undo notice and thumbnail address lookups.
    /// </summary>
    private readonly ContentfulItemProvider _provider;
    /// <summary>
    /// Stored person; only the undo notice uses it.
    /// </summary>
    private readonly ActingSubject _person;
    private readonly IVersionHistoryExtension _versions;

    internal ContentfulPersonWrites(ContentBackend writes, ContentfulItemProvider provider,
        ActingSubject person, IVersionHistoryExtension versions) : base(writes)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _person = person ?? throw new ArgumentNullException(nameof(person));
        _versions = versions ?? throw new ArgumentNullException(nameof(versions));
    }

    /// <summary>
    /// The provider is queried with the stored person, so the notice is always for the person this
    /// instance was built for.
    /// </summary>
    public async Task<string?> UndoNoticeAsync(ContentRef target,
        CancellationToken cancellationToken = default) =>
        await _provider.DeletionUndoNoticeAsync(_person, target, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public string? ThumbnailAddressOf(ContentRef owner, string thumbnailToken)
    {
        // The owner must be non-null, but the address the provider returns depends only on the
        // thumbnail token.
        ArgumentNullException.ThrowIfNull(owner);
        return _provider.ThumbnailAddressOf(thumbnailToken);
    }

    /// <inheritdoc />
    public Task<VersionHistoryPage> ListAsync(ContentRef item, ActingSubject person, int page, int pageSize,
        CancellationToken cancellationToken = default) =>
        _versions.ListAsync(item, person, page, pageSize, cancellationToken);

    /// <inheritdoc />
    public Task<VersionHistoryValues> ReadAsync(ContentRef item, string versionId, ActingSubject person,
        CancellationToken cancellationToken = default) =>
        _versions.ReadAsync(item, versionId, person, cancellationToken);

    /// <inheritdoc />
    public Task<VersionRestoreResult> RestoreAsync(ContentRef item, string versionId, RevisionToken expectedRevision,
        ActingSubject person, CancellationToken cancellationToken = default) =>
        _versions.RestoreAsync(item, versionId, expectedRevision, person, cancellationToken);
}
