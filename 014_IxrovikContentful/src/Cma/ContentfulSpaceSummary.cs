/*
 * Immutable record carrying a space's id and name, compared by value.
 */
namespace Ixrovik.Contentful.Cma;

public sealed record ContentfulSpaceSummary(string Id, string Name);
