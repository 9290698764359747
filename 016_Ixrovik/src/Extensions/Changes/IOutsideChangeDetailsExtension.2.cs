using Ixrovik.Content.Contracts;
using Ixrovik.Users;

namespace Ixrovik.Extensions.Changes;

/// <summary>
/// How a following edit ended up where a deleted one last stood
/// (turn-extensibility.md §7.10.1 — "possibly to a different location"). An outside editor's
/// <see cref="ShownItemsCheck"/> names a location, not an item that persists, so a folder deleted
/// and re-created — the same path and name, but a different
/// <see cref="OutsideItemFacts.ResourceId"/> — is how the upstream renaming demo (§5) leaves a
/// shown item orphaned (E-5342). <see cref="Replacements"/> are resource ids, not paths: an id
/// survives a rename and a move, which is exactly what the location test
/// (<see cref="OutsideItemFacts.Location"/>) does not.
///
/// No relationship is written per replacement — the chained edits already say which item was
/// where, and each replacement rides on its own: adopting the tree locally each time finds the
/// id it already recorded the first time, so a second subscriber to the same tree does nothing.
/// </summary>
public sealed record OutsideItemReplaced(string Items, IReadOnlyList<ResourceIdentity> Replacements);

/// <summary>
/// A <see cref="ShownItemsCheck"/>'s answer, with orphaned items turned into the
/// replacements that were found (turn-extensibility.md §7.10.1). An upstream that reports an id
/// only in a rename or move names the next location of the item it reported; when deleting and
/// re-creating leaves the item with a different id, the new one rides here instead.
/// </summary>
public sealed class ReconciledShownItems
{
    /// <summary>
    /// The underlying check answer.
    /// </summary>
    public ShownItemsCheck Check { get; init; } = default!;

    /// <summary>
    /// Empty when nothing was replaced.
    /// </summary>
    public IReadOnlyList<OutsideItemReplaced> Replacements { get; init; } = [];
}
