namespace Ixrovik.PersonPreview;

/// <summary>
/// A stored code or ticket: its id and how many seconds it lives. An empty id or no lifetime means
/// the store issued nothing.
/// </summary>
internal sealed record PreviewIssued(Guid Id, int ExpiresInSeconds);
