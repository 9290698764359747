namespace Ixrovik.Typo3.Contracts;

/// <summary>States that a TYPO3 store takes uploaded files into its file storage.</summary>
internal interface ITypo3MediaUploadStatement
{
}
