using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Cma;

/// <summary>Authenticated read of the published CMA entry projection.</summary>
public interface ICmaPublishedEntryGateway
{
    /// <summary>
    /// Unlike the delivery or preview APIs, this reads the published projection through the
    /// management API, so it needs a credential.
    /// </summary>
    Task<CmaPublishedEntry> GetPublishedEntryAsync(string entryId, CancellationToken ct = default, CmaCallContext? context = default);
}
