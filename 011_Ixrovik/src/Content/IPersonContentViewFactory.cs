using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Content;

/// <summary>
/// Builds the one per-request item view for a page's Person component a frontend
/// renders into (layout markers are swapped by per-id view lookups archetype-wide).
/// Fields and media resolve through it as the subject the page renders for — never
/// ambient request state. Binds through the chosen renderings' own slots (so
/// renames and renderings across placeholder zones still resolve) and the content
/// already carried in the rendered LiveViews.
/// </summary>
public interface IPersonContentViewFactory
{
    /// <summary>
    /// Opens the view as the given person, never from ambient request state.
    /// </summary>
    Task<PersonContentView> OpenAsync(
        ActingSubject person, CancellationToken cancellationToken = default);
}
