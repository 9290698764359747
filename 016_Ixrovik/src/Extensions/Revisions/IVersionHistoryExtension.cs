using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Revisions;

/// <summary>Inspects and restores item versions through the version-history behaviour.</summary>
public interface IVersionHistoryExtension : IContentExtension
{
    /// <summary>
    /// Pages through an item's versions as the given person sees them.
    /// </summary>
    Task<VersionHistoryPage> ListAsync(ContentRef item, ActingSubject person, int page, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the version's values cannot be read.
    /// </summary>
    Task<VersionHistoryValues?> ReadAsync(ContentRef item, string versionId, ActingSubject person, CancellationToken cancellationToken = default);
    /// <summary>
    /// The restore is conditional on expectedRevision, so a stale token fails instead of
    /// overwriting newer edits.
    /// </summary>
    Task<VersionRestoreResult> RestoreAsync(ContentRef item, string versionId, RevisionToken expectedRevision, ActingSubject person, CancellationToken cancellationToken = default);
}

/// <summary>Why a version-history operation did not produce a usable result.</summary>
public enum VersionHistoryRefusalReason
{
    /// <summary>
    /// Why a version-history call produced no usable result: the item or version does not exist,
    /// the caller lacks rights, the operation was refused, or the backend was unreachable.
    /// </summary>
    NotFound,
    Unauthorized,
    Refused,
    Unavailable,
}
