namespace Ixrovik.Magnolia.Contracts;

/// <summary>Marks a Magnolia store that uploads media into its asset workspace.</summary>
internal interface IMagnoliaMediaUploadStatement
{
}
