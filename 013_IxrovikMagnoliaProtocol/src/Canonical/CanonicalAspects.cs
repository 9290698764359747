namespace Ixrovik.Magnolia.Protocol.Canonical;

using System.Collections.Generic;

/// <summary>
/// The canonical aspect texts of a node.
/// </summary>
/// <param name="Records">The ordered record texts.</param>
/// <param name="Own">The text of the node's own aspect.</param>
/// <param name="Item">The text of the item aspect.</param>
/// <param name="Children">The text of the children aspect.</param>
/// <param name="Composition">The text of the composition aspect.</param>
public sealed record CanonicalAspects(
    IReadOnlyList<string> Records,
    string Own,
    string Item,
    string Children,
    string Composition);
