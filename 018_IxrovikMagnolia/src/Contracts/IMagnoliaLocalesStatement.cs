namespace Ixrovik.Magnolia.Contracts;

/// <summary>Marks a Magnolia store that reads its sites' locales.</summary>
internal interface IMagnoliaLocalesStatement
{
}
