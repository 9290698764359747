namespace Ixrovik.Typo3.Contracts;

/// <summary>States that a TYPO3 store reads its page tree: the pages root and each page's children.</summary>
internal interface ITypo3HierarchyReadStatement
{
}
