namespace Ixrovik.Typo3.Contracts;

/// <summary>States that a TYPO3 store reads a page's columns and the content elements placed in them.</summary>
internal interface ITypo3LayoutReadStatement
{
}
