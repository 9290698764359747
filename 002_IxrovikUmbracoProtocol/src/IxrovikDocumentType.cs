/*
 * Immutable record naming a document type by both id and alias.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikDocumentType(
    Guid Id,
    string Alias);
