namespace Ixrovik.PersonPreview;

/// <summary>
/// Status is meant to be sent back as the response status, with Code and Message as the refusal
/// body.
/// </summary>
public sealed record PreviewRefusal(int Status, string Code, string Message);

// The binding recovered from a redeemed ticket, handed forward as plain
// values: the containers themselves are per-request scoped.
internal sealed record PreviewReviewBinding(Guid ReviewId, Guid AssignmentId);
