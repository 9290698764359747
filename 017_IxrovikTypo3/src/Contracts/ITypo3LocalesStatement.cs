namespace Ixrovik.Typo3.Contracts;

/// <summary>States that a TYPO3 store names the site languages it reads and writes.</summary>
internal interface ITypo3LocalesStatement
{
}
