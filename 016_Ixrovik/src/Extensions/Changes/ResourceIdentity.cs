namespace Ixrovik.Extensions.Changes;

/// <summary>
/// The store's own id of an outside resource: it survives a rename and a move, unlike the resource's location.
/// Two identities are equal when their ids are equal, compared ordinally.
/// </summary>
public sealed record ResourceIdentity(string Id);
