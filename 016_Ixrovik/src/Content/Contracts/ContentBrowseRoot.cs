namespace Ixrovik.Content.Contracts;

/// <summary>
/// One independent content tree root: the stub it is rooted in, its kind,
/// and which browse capabilities it offers.
/// </summary>
public sealed class ContentBrowseRoot
{
    public ContentBrowseRoot(
        ContentStub stub,
        ContentBrowseRootKind kind,
        ContentBrowseRootShape browseShape,
        bool canQuery = false,
        bool isContainer = false)
    {
        Stub = stub ?? throw new ArgumentNullException(nameof(stub));
        if (!Enum.IsDefined(typeof(ContentBrowseRootKind), kind))
            throw new ArgumentOutOfRangeException(nameof(kind));
        if (!Enum.IsDefined(typeof(ContentBrowseRootShape), browseShape))
            throw new ArgumentOutOfRangeException(nameof(browseShape));
        // A container root has nothing above it, so a stub that names a parent is refused.
        if (isContainer && stub.Parent is not null)
            throw new ArgumentException(
                "A container root has nothing above it; its stub names no parent.",
                nameof(isContainer));

        Kind = kind;
        BrowseShape = browseShape;
        CanQuery = canQuery;
        IsContainer = isContainer;
    }

    public ContentStub Stub { get; }

    /// <summary>
    /// Taken from the stub, so a root and its stub cannot disagree about the address.
    /// </summary>
    public ContentRef Reference => Stub.Reference;

    public ContentBrowseRootKind Kind { get; }

    /// <summary>Which browse capabilities the tree offers.</summary>
    public ContentBrowseRootShape BrowseShape { get; }

    /// <summary>Whether a query is available for this root.</summary>
    public bool CanQuery { get; }

    /// <summary>Whether the tree treats the root as ordinary rows rather than a single chosen root.</summary>
    public bool IsContainer { get; }
}
