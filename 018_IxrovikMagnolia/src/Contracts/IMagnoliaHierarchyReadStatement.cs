namespace Ixrovik.Magnolia.Contracts;

/// <summary>Marks a Magnolia store that reads its item hierarchy.</summary>
internal interface IMagnoliaHierarchyReadStatement
{
}
