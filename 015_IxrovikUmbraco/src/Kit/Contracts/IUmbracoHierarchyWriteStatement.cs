namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store moves, renames and removes items in its content tree.</summary>
internal interface IUmbracoHierarchyWriteStatement
{
}
