using Ixrovik.Content;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// Keeps a batch of remote changes under their own ids and writes no content.
/// </summary>
public interface IChangeLogInbox
{
    /// <summary>
    /// Keeps a batch of changes and reports how many it kept.
    /// </summary>
    Task<int> KeepAsync(
        string storeId,
        IReadOnlyList<InboundChange> changes,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Per-store read position over the producer's change log.
/// </summary>
public interface IChangeLogPositions
{
    /// <summary>
    /// The sequence after which changes should be read, or null when this store has no recorded position.
    /// </summary>
    Task<long?> ReadAsync(string storeId, string source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the position no longer to be re-read.
    /// </summary>
    Task WriteAsync(string storeId, string source, long position, CancellationToken cancellationToken = default);
}
