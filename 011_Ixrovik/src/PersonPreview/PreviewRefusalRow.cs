namespace Ixrovik.PersonPreview;

/// <summary>
/// The refusal last recorded for a ticket: its HTTP status, code and message, the store it was
/// asked for, and when.
/// </summary>
internal sealed record PreviewRefusalRow(int Status, string Code, string Message, string Store, DateTime AtUtc);
