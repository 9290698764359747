
namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The outcome of attempting to produce or read the Contentful snapshot.
/// </summary>
public sealed record ContentfulValueRead(
    ContentfulEntryValues Values, ContentfulSnapshotOrigin Origin,
    bool FollowFailed, bool OffClock, DateTimeOffset? BehindSinceUtc = null);
