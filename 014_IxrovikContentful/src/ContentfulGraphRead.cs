using System;
using System.Collections.Generic;

namespace Ixrovik.Contentful;

/// <summary>
/// The Contentful graph read output: the loaded link rows plus the snapshot
/// origin, follow state, offline clock state and value provenance.
/// </summary>
public sealed record ContentfulGraphRead(
    IReadOnlyList<ContentfulLinkRow> Rows,
    ContentfulSnapshotOrigin Origin,
    bool FollowFailed,
    bool OffClock,
    ContentfulValueProvenance ValuesProvenance,
    DateTimeOffset? BehindSinceUtc = null,
    bool Queried = false);
