using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful;

/// <summary>
/// Resolves the environment alias a mount serves to its concrete environment id.
/// </summary>
public interface IContentfulEnvironmentAliasResolver
{
    /// <summary>Resolves the mounted environment alias to a concrete environment id.</summary>
    Task<string> ResolveAsync(ContentfulOptions options, CancellationToken cancellationToken);
}
