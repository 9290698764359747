/*
 * Records for a schema reply that lists document and media types, each with its alias, key,
 * element flag and properties.
 */
namespace Ixrovik.Umbraco.Protocol;

public sealed record IxrovikSchemaResponse(
    IReadOnlyList<IxrovikSchemaType> DocumentTypes,
    IReadOnlyList<IxrovikSchemaType> MediaTypes);

public sealed record IxrovikSchemaType(
    string Alias,
    Guid Key,
    bool IsElement,
    IReadOnlyList<IxrovikSchemaProperty> Properties);
