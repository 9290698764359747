using System.Runtime.CompilerServices;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// One page and its components, with the id bindings of its owned nodes and, where known, of its parts.
/// </summary>
/// <param name="Page">The page node.</param>
/// <param name="Components">The page's components, each a node of its own.</param>
/// <param name="Bindings">The owned nodes' id bindings.</param>
/// <param name="PartIds">
/// The components' id bindings (the ids of <see cref="MagnoliaItemIds.Part"/>), absent where none were given.
/// </param>
internal sealed record MagnoliaItemTree(
    MagnoliaNode Page,
    IReadOnlyList<MagnoliaNode> Components,
    IReadOnlyDictionary<NodeAddress, Guid> Bindings,
    IReadOnlyDictionary<PartAddress, Guid>? PartIds = null)
{
    /// <summary>The primary node type of a page component.</summary>
    public const string ComponentType = "mgnl:component";

    /// <summary>The primary node type of an area.</summary>
    public const string AreaType = "mgnl:area";

    /// <summary>Every node the page's record owns, or none.</summary>
    public IReadOnlyList<NodeRecord> Owned => Page.Record.Owned ?? [];

    /// <summary>The component named by its uuid (case-insensitively).</summary>
    public MagnoliaNode? Component(string uuid) => Components
        .FirstOrDefault(node => string.Equals(node.Address.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
}
