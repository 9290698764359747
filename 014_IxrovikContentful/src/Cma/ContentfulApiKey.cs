/*
 * Immutable value-compared record holding an API key's id, name and two tokens.
 */
namespace Ixrovik.Contentful.Cma;

public sealed record ContentfulApiKey(string Id, string Name, string DeliveryToken, string PreviewToken);
