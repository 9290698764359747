using System.Text.Json.Nodes;

namespace Ixrovik.Contentful.Cma;

/// <summary>One asset as the CMA returns it, with its concurrency version. Fields are
/// JSON trees whose leaves carry arbitrary locale keys — the CMA's native shape.</summary>
public sealed record CmaAsset(int Version, JsonObject Fields)
{
    /// <summary>The asset's system state, or <see langword="null"/> where the response
    /// carried no state to report.</summary>
    public CmaSysState? SysState { get; init; }

    /// <summary>The asset's <c>sys.updatedAt</c>, or <see langword="null"/> where the
    /// response carried none.</summary>
    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>The IDs of the tags the asset carries, in response order. Defaulted to
    /// empty rather than null, so a caller can read it without a null check.</summary>
    public IReadOnlyList<string> TagIds { get; init; } = [];
}
