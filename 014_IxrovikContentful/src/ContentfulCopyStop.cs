namespace Ixrovik.Contentful;

/// <summary>
/// Where a copy stopped: the entry it could not make, why, and whether that entry may exist after
/// all (the space did not confirm it).
/// </summary>
internal sealed record ContentfulCopyStop(string Name, string Reason, bool Uncertain);
