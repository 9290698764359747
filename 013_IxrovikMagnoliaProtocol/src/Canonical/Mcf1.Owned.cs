namespace Ixrovik.Magnolia.Protocol.Canonical;

public static partial class Mcf1
{
    /// <summary>
    /// Whether a child's record folds into its parent's identity tree: its primary type, or one
    /// of its resolved types, is one of <see cref="OwnedTypes"/>. The primary type is read
    /// through <see cref="CanonicalNode.PrimaryType"/>, so a frozen node is judged by its
    /// recorded share's type.
    /// </summary>
    private static bool IsOwned(CanonicalNode node)
        => OwnedTypes.Contains(node.PrimaryType) || node.Types.Any(type => OwnedTypes.Contains(type));
}
