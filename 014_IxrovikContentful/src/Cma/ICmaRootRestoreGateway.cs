using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Cma;

/// <summary>Restores a mount root entry: one specific entry id, one content type, one complete
/// resource, either created or put over an existing version.</summary>
public interface ICmaRootRestoreGateway
{
    /// <summary>
    /// Creates the root under the given entry id rather than letting the service pick an id.
    /// </summary>
    Task<CmaEntry> CreateRootAsync(string entryId, string contentTypeId, JsonObject resource, CancellationToken ct = default, CmaCallContext? context = default);
    /// <summary>
    /// The version is the existing entry's current version, and the resource replaces the whole
    /// entry rather than patching it.
    /// </summary>
    Task<CmaEntry> PutRootAsync(string entryId, int version, JsonObject resource, CancellationToken ct = default, CmaCallContext? context = default);
}
