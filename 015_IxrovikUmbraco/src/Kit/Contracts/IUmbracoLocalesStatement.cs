namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store names the cultures its content is kept in.</summary>
internal interface IUmbracoLocalesStatement
{
}
