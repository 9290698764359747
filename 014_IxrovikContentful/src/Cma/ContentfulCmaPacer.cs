namespace Ixrovik.Contentful.Cma;

using System.Collections.Concurrent;
using Ixrovik.Integrations.Kit;

/// <summary>
/// Paces the calls an integrations site makes to the Contentful management plane.
/// Import, reconciliation, and webhook reconciliation all fan out across a space; without this they exceed
/// the organisation-wide rate limit and come back as 429.
/// </summary>
/// <remarks>
/// One pacer per distinct rate, process-wide: every site in the space shares one organisation-wide budget,
/// so any number of pacers for the same key would together exceed it.
/// </remarks>
internal static class ContentfulCmaPacer
{
    /// <summary>
    /// Kept below the management API's organisation-wide budget, past which it answers 429.
    /// </summary>
    internal const int DefaultRequestsPerSecond = 6;

    /// <summary>
    /// Keyed by rate, so every handler built for the same rate shares one pacer and one budget.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SlidingWindowPacer> ByRate = new();

    internal static SlidingWindowPacer Shared => For(DefaultRequestsPerSecond);

    /// <summary>
    /// The static factory allocates no closure per call; GetOrAdd may run it more than once under a
    /// race, but only one pacer is kept.
    /// </summary>
    internal static SlidingWindowPacer For(int requestsPerSecond) =>
        ByRate.GetOrAdd(requestsPerSecond, static rate => new SlidingWindowPacer(rate));

    /// <summary>
    /// The management API addresses every resource under <c>/spaces/{id}/...</c>, so this identifies the
    /// space a request is about. Null when the address isn't that shape, which stops nothing — the request
    /// is then paced by its key alone.
    /// </summary>
    internal static string? SpaceOf(Uri? address)
    {
        if (address is null || !address.IsAbsoluteUri)
        {
            return null;
        }

        string[] segments = address.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The bound stops at the second-last segment, so a trailing "spaces" with no id after it
        // yields null.
        for (int index = 0; index + 1 < segments.Length; index++)
        {
            if (segments[index] == "spaces")
            {
                // Unescaped so the space id matches the id the ledger and the configuration use.
                return Uri.UnescapeDataString(segments[index + 1]);
            }
        }

        return null;
    }
}
