namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The change kinds the Ixrovik package names in a change event: an entity created, its content,
/// name or type changed, moved, deleted, or a gap in what the journal can tell.
/// </summary>
internal static class IxrovikChangeKinds
{
    public static IReadOnlySet<string> All { get; } =
        new HashSet<string>(["created", "content", "name", "type", "moved", "deleted", "gap"], StringComparer.Ordinal);
}
