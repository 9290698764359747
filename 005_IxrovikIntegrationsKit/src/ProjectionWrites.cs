using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The write backend of a projection store the mount can write; registered only for
/// writable mounts.
/// </summary>
public class ProjectionWrites(ContentBackend writes) : IProjectionWritesExtension
{
    /// <summary>
    /// Null is refused here so a writes extension always carries a backend.
    /// </summary>
    public ContentBackend Writes { get; } = writes ?? throw new ArgumentNullException(nameof(writes));
}
