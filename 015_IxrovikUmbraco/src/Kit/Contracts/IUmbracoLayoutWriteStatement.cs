namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store places, moves and removes blocks on a page.</summary>
internal interface IUmbracoLayoutWriteStatement
{
}
