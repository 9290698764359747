/*
 * Immutable record pairing a document id with its culture strings.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikDocumentRoutes(
    Guid Id,
    IReadOnlyList<string> Cultures);
