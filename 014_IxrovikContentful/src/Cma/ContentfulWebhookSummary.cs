/*
 * Immutable record carrying a webhook's id and name, compared by value.
 */
namespace Ixrovik.Contentful.Cma;

public sealed record ContentfulWebhookSummary(string Id, string Name);
