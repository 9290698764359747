namespace Ixrovik.Contentful.Cma;

/// <summary>
/// The discriminated-union result of listing one entry's comments, shaped like the entry
/// listing owner's result: a complete list or a classified unknown carrying the typed failure
/// beside its diagnostic string. The listing owner never throws for a classified failure.
/// </summary>
public abstract record CmaCommentListing
{
    /// <summary>
    /// The private constructor closes the union, so Complete and Unknown, nested here, are the only
    /// cases and a match over them covers every listing result.
    /// </summary>
    private CmaCommentListing()
    {
    }

    /// <summary>Every comment CMA returned for the entry, across its paginated answer.</summary>
    /// <param name="Comments">
    /// The entry's comments in CMA's listing order.
    /// </param>
    public sealed record Complete(IReadOnlyList<CmaComment> Comments) : CmaCommentListing;

    /// <summary>
    /// The listing could not be read into a decidable result - a paging failure or a classified
    /// failed answer. The typed <see cref="CmaCommentReadFailure"/> sits beside the diagnostic
    /// string so the workflow core decides on data the proxy produced rather than parsing prose.
    /// </summary>
    /// <param name="Failure">The typed classification of the listing failure.</param>
    /// <param name="Reason">The owner's diagnostic - HTTP detail included where one applies - for diagnostics only.</param>
    public sealed record Unknown(CmaCommentReadFailure Failure, string Reason) : CmaCommentListing;
}
