namespace Ixrovik.Content.Contracts;

/// <summary>
/// A persisted version of one item, with the revision a write to it must name.
/// </summary>
public sealed class ContentVersion
{
    private readonly Func<RevisionToken>? _revision;
    /// <summary>
    /// The flag tells an answer of null apart from not having asked yet, since the factory may
    /// itself return null.
    /// </summary>
    private RevisionToken? _revisionValue;
    private bool _revisionRead;

    public ContentVersion(VersionSelector selector, RevisionToken? revision = null)
        : this(selector)
    {
        _revisionValue = revision;
        // A revision given up front counts as already read, so the factory path never runs.
        _revisionRead = true;
    }

    /// <summary>
    /// A version whose revision is computed when first read, and only once.
    /// </summary>
    public ContentVersion(VersionSelector selector, Func<RevisionToken> revision)
        : this(selector)
    {
        _revision = revision ?? throw new ArgumentNullException(nameof(revision));
    }

    private ContentVersion(VersionSelector selector)
    {
        Selector = selector ?? throw new ArgumentNullException(nameof(selector));
        // A persisted version is named by an exact selector.
        if (selector.IsMoving)
            throw new ArgumentException(
                "A persisted version is named by an exact selector; the moving selector is a lookup request.",
                nameof(selector));
    }

    public VersionSelector Selector { get; }

    /// <summary>
    /// The revision a write to this version must name to be safe,
    /// or <c>null</c> where the store has no revision to offer.
    /// </summary>
    public RevisionToken? Revision
    {
        get
        {
            // The factory runs at most once per instance; this caching is not guarded against
            // concurrent first reads.
            if (_revisionRead) return _revisionValue;

            _revisionValue = _revision?.Invoke();
            _revisionRead = true;
            return _revisionValue;
        }
    }
}
