using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.Contentful.Cma;

/// <summary>Reads the entries that reference another entry — how the entry tree finds an entry's inbound children.</summary>
public interface ICmaChildEntryGateway
{
    /// <summary>Entries that link to the given entry.</summary>
    Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAsync(string entryId, CancellationToken ct = default, CmaCallContext? context = default);

    /// <summary>Entries that link to the given asset.</summary>
    Task<IReadOnlyList<CmaEntryResource>> GetEntriesLinkingToAssetAsync(string assetId, CancellationToken ct = default, CmaCallContext? context = default);
}
