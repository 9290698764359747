using Ixrovik.Content;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// One person's reads of one mount: the mount, how the person reaches it, the acting subject,
/// the credential the reads are sent with and the key their answers are cached under.
/// </summary>
public sealed class ContentfulReadSession
{
    public ContentfulReadSession(
        ContentfulMountIdentity mount,
        ContentfulReadAccessMode accessMode,
        ActingSubject subject,
        ContentfulReadCredential credential,
        ContentfulReadCacheKey cacheKey)
    {
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        AccessMode = accessMode;
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
        Credential = credential ?? throw new ArgumentNullException(nameof(credential));
        CacheKey = cacheKey ?? throw new ArgumentNullException(nameof(cacheKey));
    }

    public ContentfulMountIdentity Mount { get; }

    public ContentfulReadAccessMode AccessMode { get; }

    public ActingSubject Subject { get; }

    internal ContentfulReadCredential Credential { get; }

    public ContentfulReadCacheKey CacheKey { get; }

    /// <summary>The verification work done before the session was accepted.</summary>
    public ContentfulReadProof Proof { get; init; }

    public string CredentialIdentity => Credential.CacheIdentity;

    public long? LinkedCredentialId => Credential.LinkedCredentialId;

    /// <summary>Shows the mount, access and credential identity, never the token.</summary>
    public override string ToString() =>
        $"{nameof(ContentfulReadSession)} {{ Mount = {Mount}, AccessMode = {AccessMode}, " +
        $"SubjectId = {Subject.SubjectId}, CredentialIdentity = {CredentialIdentity} }}";
}
