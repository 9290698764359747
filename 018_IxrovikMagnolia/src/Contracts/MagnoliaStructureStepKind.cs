namespace Ixrovik.Magnolia.Contracts;

/// <summary>One level of the picture: the read or write of a node's own card, named by the ways the card really comes.</summary>
internal enum MagnoliaStructureStepKind
{
    /// <summary>
    /// The order of these members fixes their underlying values; changing it shifts any stored or
    /// compared number.
    /// </summary>
    Composite,
    List,
    Entry,
}
