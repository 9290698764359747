namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// Whose read a cached answer belongs to: the mount, how the reader reaches it, the acting
/// subject and the identity of the credential the answer was read with.
/// </summary>
public sealed record ContentfulReadCacheKey(
    ContentfulMountIdentity Mount,
    ContentfulReadAccessMode Access,
    string SubjectId,
    string CredentialIdentity);
