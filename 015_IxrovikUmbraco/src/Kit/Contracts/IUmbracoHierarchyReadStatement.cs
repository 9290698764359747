namespace Ixrovik.Integrations.Kit.Contracts;

/// <summary>States that an Umbraco store reads its content tree: the roots and each item's children.</summary>
internal interface IUmbracoHierarchyReadStatement
{
}
