namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store uploads media items.</summary>
internal interface IUmbracoMediaUploadStatement
{
}
