namespace Ixrovik.PersonPreview;

/// <summary>
/// Positional record with a byte[] Audience and a list of Stores, so generated equality compares
/// those by reference: two grants with equal contents but separate arrays are unequal.
/// </summary>
internal sealed record PreviewGrant(
    Guid SubjectId,
    string UserName,
    Guid SecurityStamp,
    string HostName,
    byte[] Audience,
    IReadOnlyList<string> Stores,
    Guid? EditSessionId,
    PreviewReviewBinding? Review = null,
    string? MintAuthority = null,
    // Capture-consent binding — non-null only for a Capture code. The folder
    // picker hands the user this code; the CLI presents it in exchange for a
    // ticket pinned to the route's job/attempt, and the surface asserts the
    // capture-folder RPC scope. It carries no store/sheet access, so both the
    // review and edit exchange fail closed on it. An old-shape row omits both
    // this and Review: both null means a plain view code.
    PreviewCaptureBinding? Capture = null);
