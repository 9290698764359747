namespace Ixrovik.PersonPreview;

/// <summary>
/// One capture-folder consent's route binding (spec §10.1) — the capture
/// job/attempt a Capture image code is pinned to. It travels inside Review and
/// Capture code payloads as an optional field, so a row minted before it shipped
/// deserializes with the field absent and stays a plain view code.
/// </summary>
internal sealed record PreviewCaptureBinding(Guid JobId, Guid AttemptId);
