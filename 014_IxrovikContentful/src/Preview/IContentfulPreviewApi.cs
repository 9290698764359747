namespace Ixrovik.Contentful.Preview;

/// <summary>
/// The Contentful HTTP boundary the per-person preview reads through: one bearer-bound
/// ask per call. Internal: I1/I11.
/// </summary>
internal interface IContentfulPreviewApi
{
    /// <summary>Whether a credential source is wired: with no key, preview refuses the mount rather than serving an answer that looks live.</summary>
    bool HasKey { get; }

    Task<ContentfulPreviewApiAnswer> GetAsync(string pathAndQuery, CancellationToken cancellationToken);

    /// <summary>One GraphQL Content API read. A host without that wire refuses it.</summary>
    Task<ContentfulPreviewApiAnswer> PostGraphQLAsync(string query, CancellationToken cancellationToken)
        => throw new NotSupportedException("This Content Preview API serves no GraphQL Content API.");
}
