namespace Ixrovik.Contentful.Cma;

/// <summary>
/// CMA entry document returned by Ixrovik's provider-owned resource-source contract.
/// </summary>
public sealed record CmaEntryResource(string Id, string? ContentTypeId, CmaEntry Entry);
