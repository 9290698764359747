namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// One of a mount's languages, as the connector reports it.
/// </summary>
/// <remarks>
/// Id <c>-1</c> is the "All languages" entry.
/// </remarks>
internal sealed record Typo3Language(int Id, string Locale, string Title);
