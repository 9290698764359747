using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Structure;

/// <summary>Composes a human undo notice for a deletion.</summary>
public interface IDeletionUndoExtension : IContentExtension
{
    /// <summary>
    /// Returns null when no undo notice can be composed for the target.
    /// </summary>
    Task<string?> UndoNoticeAsync(ContentRef target, CancellationToken cancellationToken = default);
}
