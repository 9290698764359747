namespace Ixrovik.Contentful.Cma;

/// <summary>The CMA answered 409 <c>VersionMismatch</c>: the resource changed outside
/// this process past the expected version.</summary>
public sealed class CmaVersionConflictException : Exception
{
    /// <summary>
    /// The message is fixed, so a caller cannot tell from it which resource or version conflicted.
    /// </summary>
    public CmaVersionConflictException()
        : base("CMA rejected the write with 409 VersionMismatch (the entry changed externally).")
    {
    }
}
