namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Names the credential a CMA call was sent with, without its token: the stored linked credential
/// id when there is one, and the person it belongs to.
/// </summary>
public sealed record CredentialRef(long? CredentialId, string? UserName, string? SubjectId);
