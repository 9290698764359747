using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Attribution;

/// <summary>A near-wiki/web projection store, pointing at the authoritative backend it projects.</summary>
public interface IProjectionWritesExtension : IContentExtension
{
    /// <summary>
    /// The backend the projection writes to.
    /// </summary>
    ContentBackend Writes { get; }
}
