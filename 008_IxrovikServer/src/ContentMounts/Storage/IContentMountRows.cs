/*
 * Reads and writes one provider's stored mount rows by mount key. GetAsync and GetSettledAsync
 * both return a snapshot, while UpsertAsync returns the written ContentMountRow.
 */
namespace Ixrovik.Server.ContentMounts.Storage;

/// <summary>The stored mount rows of one provider.</summary>
public interface IContentMountRows
{
    string Provider { get; }

    Task<IReadOnlyList<ContentMountSnapshot>> ListAsync(CancellationToken cancellationToken = default);

    Task<ContentMountSnapshot> GetAsync(string mountKey, CancellationToken cancellationToken = default);

    Task<ContentMountSnapshot> GetSettledAsync(string mountKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// UpsertAsync and DisconnectAsync both take optional expected revisions, a mutation id, a
    /// subject id and an optional function giving a row's link scope.
    /// </summary>
    Task<ContentMountRow> UpsertAsync(
        string mountKey,
        ContentMountChange change,
        int? expectedMountRevision,
        int? expectedRevision,
        Guid mutationId,
        Guid subjectId,
        Func<ContentMountRow, string>? retiredLinkScope = null,
        CancellationToken cancellationToken = default);

    Task DisconnectAsync(
        string mountKey,
        int? expectedMountRevision,
        int? expectedRevision,
        Guid mutationId,
        Guid subjectId,
        Func<ContentMountRow, string>? linkScope = null,
        CancellationToken cancellationToken = default);
}
