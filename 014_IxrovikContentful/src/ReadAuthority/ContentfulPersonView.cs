/*
 * Holds, unchanged after construction, what one person's read of a mounted space was built from.
 * The constructor throws on a null mount, subject, credential identity, snapshot, options or root
 * name. Only linkedCredentialId may be null, and accessMode is a value type.
 */
using Ixrovik.Content;

namespace Ixrovik.Contentful.ReadAuthority;

/// <summary>
/// One person's view of a mounted space: the mount, the access mode, the acting subject,
/// the credential it reads with and the snapshot read for it.
/// </summary>
internal sealed class ContentfulPersonView
{
    internal ContentfulPersonView(
        ContentfulMountIdentity mount,
        ContentfulReadAccessMode accessMode,
        ActingSubject subject,
        string credentialIdentity,
        long? linkedCredentialId,
        ContentfulSpaceSnapshot snapshot,
        ContentfulOptions snapshotOptions,
        string rootName)
    {
        Mount = mount ?? throw new ArgumentNullException(nameof(mount));
        AccessMode = accessMode;
        Subject = subject ?? throw new ArgumentNullException(nameof(subject));
        CredentialIdentity = credentialIdentity ?? throw new ArgumentNullException(nameof(credentialIdentity));
        LinkedCredentialId = linkedCredentialId;
        Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        SnapshotOptions = snapshotOptions ?? throw new ArgumentNullException(nameof(snapshotOptions));
        RootName = rootName ?? throw new ArgumentNullException(nameof(rootName));
    }

    public ContentfulMountIdentity Mount { get; }

    public ContentfulReadAccessMode AccessMode { get; }

    public ActingSubject Subject { get; }

    public string CredentialIdentity { get; }

    /// <summary>
    /// The only nullable part; null is stored as given.
    /// </summary>
    public long? LinkedCredentialId { get; }

    /// <summary>
    /// Fixed at construction, so a later read builds a new view rather than changing this one.
    /// </summary>
    public ContentfulSpaceSnapshot Snapshot { get; }

    public ContentfulOptions SnapshotOptions { get; }

    public string RootName { get; }
}
