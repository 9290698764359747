namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// The instance's versioning: Retention is how many versions of an item it keeps, null when not
/// stated.
/// </summary>
public sealed record StatusVersions(int? Retention);
