using Ixrovik.Content;

namespace Ixrovik.Contentful.Cma;

/// <summary>
/// Who a CMA call is made for and which credential it may use: the subject's selected credential,
/// a pinned one, the person's own only, or the mount's only.
/// </summary>
public sealed record CmaCallContext(ActingSubject Subject)
{
    /// <summary>A credential used in place of the selected one.</summary>
    public CmaCredential? PinnedCredential { get; init; }

    /// <summary>Only the acting person's own credential may be used.</summary>
    public bool PersonCredentialOnly { get; init; }

    /// <summary>Only the mount's credential may be used.</summary>
    public bool MountCredentialOnly { get; init; }

    /// <summary>The read must reach Contentful, not be answered from an earlier answer.</summary>
    public bool FreshRead { get; init; }

    /// <summary>
    /// The form of this context a fencing read runs under: the state a version check rests on is
    /// read fresh from Contentful.
    /// </summary>
    public CmaCallContext ForFencingRead() => this with { FreshRead = true };

    /// <summary>A context that refuses any credential other than the person's own.</summary>
    public static CmaCallContext PersonOnly(ActingSubject person) => new(person) { PersonCredentialOnly = true };

    /// <summary>The context a preview's reads run under: the person's own access.</summary>
    public static CmaCallContext PreviewOf(ActingSubject person) => new(person);
}
