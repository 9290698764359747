namespace Ixrovik.Magnolia.Contracts;

/// <summary>Marks a Magnolia store that reads its pages' layout (areas and components).</summary>
internal interface IMagnoliaLayoutReadStatement
{
}
