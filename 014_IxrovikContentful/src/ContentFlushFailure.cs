using Ixrovik.Content;

namespace Ixrovik.Contentful;

/// <summary>
/// A pending media write that did not complete: the item it was for, why, and what is known of
/// the space's side.
/// </summary>
public sealed record ContentFlushFailure(Guid ItemId, string Reason, MediaRemoteOutcome Outcome);
