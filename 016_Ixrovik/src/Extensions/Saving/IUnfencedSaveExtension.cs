using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Saving;

/// <summary>A published-save fence exception with a stable policy reason.</summary>
public interface IUnfencedSaveExtension : IContentExtension
{
    /// <summary>
    /// A stable policy reason recorded when a save bypasses the published-save fence.
    /// </summary>
    string Reason { get; }
}
