namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store creates new items.</summary>
internal interface IUmbracoCreationStatement
{
}
