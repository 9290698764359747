namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store reads the blocks placed on a page.</summary>
internal interface IUmbracoLayoutReadStatement
{
}
