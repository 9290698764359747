/*
 * Removes from a restored link value each link whose target entry Contentful now answers with 404,
 * and returns the pruned value with how many distinct ids were gone.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Contentful.Cma;

namespace Ixrovik.Contentful.Contracts;

internal sealed partial class ContentfulVersionHistory
{
    private async Task<(JsonElement Value, int RemovedCount)> WithoutGoneLinksAsync(
        Ixrovik.Contentful.Cda.CdaContentTypeField field,
        JsonElement before,
        JsonElement after,
        CmaCallContext call,
        CancellationToken cancellationToken)
    {
        // Only links whose saved target Contentful answers with 404 are dropped.
        var linkIds = LinkIds(after).ToHashSet(StringComparer.Ordinal);
        if (linkIds.Count == 0)
            return (after, 0);

        var held = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in linkIds)
        {
            try
            {
                // Any failure other than a 404 escapes this method, so the whole restore plan
                // stops.
                await _gateway.GetEntryAsync(id, cancellationToken, call).ConfigureAwait(false);
                held.Add(id);
            }
            catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound)
            {
                // 404: the saved target is gone.
            }
        }
        // Ids are deduplicated, so a list [A, B, A] with B gone gives gone = 1 and keeps [A, A].
        var gone = linkIds.Count(id => !held.Contains(id));
        if (gone == 0)
            return (after, 0);

        // The same shape, with the gone links absent; a list that drains to empty disappears.
        if (after.ValueKind == JsonValueKind.Array)
        {
            var kept = after.EnumerateArray().Where(link => LinkIdOf(link) is { } linkId && held.Contains(linkId))
                .Select(link => JsonNode.Parse(link.GetRawText())).ToArray();
            // default is an Undefined element, which Set treats as removing the locale's value.
            return kept.Length == 0 ? (default, gone) : (JsonSerializer.SerializeToElement(new JsonArray(kept)), gone);
        }
        // A single link whose target is gone leaves the field absent.
        return (default, gone);
    }
}
