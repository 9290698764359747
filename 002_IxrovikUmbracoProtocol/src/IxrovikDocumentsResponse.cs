/*
 * Batch result keeping returned documents apart from ids marked refused or missing.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikDocumentsResponse(
    IReadOnlyList<IxrovikDocument> Items,
    IReadOnlyList<Guid> Refused,
    IReadOnlyList<Guid> Missing);
