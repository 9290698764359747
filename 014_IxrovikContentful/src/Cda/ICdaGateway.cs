namespace Ixrovik.Contentful.Cda;

/// <summary>
/// The delivery-side reads of one Contentful environment: its locales, its content model and
/// entries fetched by id.
/// </summary>
public interface ICdaGateway
{
    Task<List<CdaLocale>> GetLocalesAsync(CancellationToken cancellationToken = default);

    Task<List<CdaContentType>> GetContentTypesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The entries with the given ids; an id the environment does not serve has no entry in the answer.
    /// </summary>
    Task<List<CdaEntry?>> GetEntriesByIdsAsync(IReadOnlyList<string> entryIds, CancellationToken cancellationToken = default);
}
