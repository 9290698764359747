namespace Ixrovik.Magnolia.Protocol.Answers;

/// <summary>
/// One saved version of an item as the connector lists it: its <paramref name="VersionId"/> (the
/// version's name), when it was <paramref name="Created"/> and by which <paramref name="User"/>,
/// whether it is the version last <paramref name="Published"/>, and whether it is the version the
/// item's head still matches (<paramref name="IsHead"/>).
/// </summary>
public sealed record VersionEntry(string VersionId, DateTimeOffset? Created, string? User, bool Published, bool IsHead);
