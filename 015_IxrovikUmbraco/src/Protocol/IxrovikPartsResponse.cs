namespace Ixrovik.Umbraco.Protocol;

/// <summary>
/// The documents holding the block keys a request named. A key held by several documents
/// answers once for each of them.
/// </summary>
public sealed record IxrovikPartsResponse(
    IReadOnlyList<IxrovikPart> Items,
    IReadOnlyList<Guid> Refused,
    IReadOnlyList<Guid> Missing)
{
    /// <summary>Every document that holds the block <paramref name="key"/>, each once.</summary>
    public IReadOnlyList<Guid> DocumentsOf(Guid key) =>
        [.. (Items ?? []).Where(part => part.Key == key).Select(part => part.DocumentKey).Distinct()];
}
