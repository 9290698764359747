using System;

namespace Ixrovik.Contentful.ReadAuthority
{
    /// <summary>Local write journal counters.</summary>
    public sealed record ContentfulLocalWriteDiagnostics(
        long Noted,
        long Confirmed,
        long Expired,
        int Pending,
        TimeSpan LongestMissed,
        TimeSpan? ShortestConfirmed,
        TimeSpan LongestConfirmed);
}
