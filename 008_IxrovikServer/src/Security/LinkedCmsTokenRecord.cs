namespace Ixrovik.Server.Security;

/// <summary>
/// One person's link to a CMS account in the token vault: which Ixrovik subject holds which CMS
/// user under which provider and scope. The token itself is read separately by <see cref="Id"/>;
/// a non-null <see cref="BrokenReason"/> marks a link whose token no longer works.
/// </summary>
public sealed record LinkedCmsTokenRecord(
    long Id,
    Guid SubjectId,
    string Provider,
    string Scope,
    string CmsUserId,
    string? CmsUserEmail,
    LinkedAccountOrigin Origin,
    DateTime LinkedAtUtc,
    DateTime? LastValidatedUtc,
    string? BrokenReason);
