namespace Ixrovik.Magnolia.Contracts;

/// <summary>Marks a Magnolia store that publishes and unpublishes its items.</summary>
internal interface IMagnoliaPublishingStatement
{
}
