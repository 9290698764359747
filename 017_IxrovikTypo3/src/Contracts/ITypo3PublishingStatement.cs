namespace Ixrovik.Typo3.Contracts;

/// <summary>States that a TYPO3 store publishes its workspace changes live.</summary>
internal interface ITypo3PublishingStatement
{
}
