using Ixrovik.Contentful.ReadAuthority;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Stable active-mount, person, and transient-credential authority captured before a read performs provider or persistence I/O.
/// </summary>
internal sealed class CmaReadProbeContext : CmaCapturedReadContext {
    private CmaReadProbeContext(
        ContentfulMountIdentity mount, Content.ActingSubject subject, ContentfulReadCredential credential)
        : base(mount, subject, credential) { }

    internal static CmaReadProbeContext Capture(
        ContentfulMountIdentity mount, Content.ActingSubject subject, ContentfulReadCredential credential) =>
        new(mount, subject, credential);
}

/// <summary>
/// The same authority captured from a read session when a read attempt begins, together with the session's access mode.
/// </summary>
internal sealed class CmaReadCallContext : CmaCapturedReadContext {
    /// <summary>
    /// Mount, subject and credential are read from the session once, when the attempt starts.
    /// </summary>
    internal CmaReadCallContext(ContentfulReadSession session)
        : base((session ?? throw new ArgumentNullException(nameof(session))).Mount,
            session.Subject, session.Credential) => AccessMode = session.AccessMode;

    public ContentfulReadAccessMode AccessMode { get; }

    /// <summary>
    /// Prints only the credential identity, never the token.
    /// </summary>
    public override string ToString() =>
        $"CmaReadCallContext {{ Mount = {Mount}, AccessMode = {AccessMode}, " +
        $"SubjectId = {Subject.SubjectId}, CredentialIdentity = {CredentialIdentity} }}";
}

internal abstract class CmaCapturedReadContext {
    protected CmaCapturedReadContext(
        ContentfulMountIdentity mount, Content.ActingSubject subject, ContentfulReadCredential credential) {
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        ArgumentNullException.ThrowIfNull(subject);
        // Only a live person with a non-blank subject id is accepted (the subject kinds name no
        // anonymous guest); every other kind throws.
        if (subject.Kind != Content.ActingSubjectKind.Person ||
            string.IsNullOrWhiteSpace(subject.SubjectId))
            throw new ArgumentException(
                "A captured verified person subject is required.", nameof(subject));
        // A fresh subject is built from the passed values so the captured authority holds its own
        // instance.
        Subject = new Content.ActingSubject(subject.Kind, subject.SubjectId, subject.UserName);
        Credential = credential ?? throw new ArgumentNullException(nameof(credential));
    }

    public ContentfulMountIdentity Mount { get; }
    public Content.ActingSubject Subject { get; }

    /// <summary>
    /// Credential generation identity.
    /// </summary>
    public string CredentialIdentity => Credential.CacheIdentity;

    public long? LinkedCredentialId => Credential.LinkedCredentialId;

    internal ContentfulReadCredential Credential { get; }
    internal string Token => Credential.Token;

    /// <summary>
    /// Combines the linked credential id with the captured person's user name and subject id.
    /// </summary>
    internal CredentialRef CredentialReference => new(
        LinkedCredentialId, Subject.UserName, Subject.SubjectId);

    /// <summary>
    /// Output omits the token, showing just the mount, subject id and credential identity.
    /// </summary>
    public override string ToString() =>
        $"{GetType().Name} {{ Mount = {Mount}, " +
        $"SubjectId = {Subject.SubjectId}, CredentialIdentity = {CredentialIdentity} }}";
}
