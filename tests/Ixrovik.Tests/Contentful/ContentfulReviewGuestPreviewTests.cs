/*
 * Checks how a review guest is served from a Contentful space through a fake preview API. The
 * guest is granted a single page, page1, in en-US. Served bodies are trimmed to that locale, an
 * entry outside the grant reads as not found, and a collection keeps only granted items. The fake
 * records each path it is asked for and answers by path, so the tests can see both what was
 * forwarded upstream and how each upstream status reaches the guest.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Preview;
using Ixrovik.Extensions.Preview;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// What a review guest is served of a Contentful space: the pages the review grants, in the
/// locales it grants, and the preview API's refusals named for the guest.
/// </summary>
public class ContentfulReviewGuestPreviewTests
{
    /// <summary>
    /// The environment prefix that every path the guest reads, and every path the fake answers,
    /// starts with.
    /// </summary>
    const string Environment = "/spaces/space1/environments/master";

    [Fact]
    public async Task AGuestReadsTheGrantedPageInItsLocaleAndNothingElseOfThePageTree()
    {
        var api = new PreviewApi();
        var preview = new ContentfulReviewGuestPreview(new ContentfulOptions { SpaceId = "space1", Environment = "master" }, api);
        // The guest's page list holds page1 alone, in en-US.
        var guest = new PersonPreviewReviewGuest(new ActingSubject(ActingSubjectKind.Person, "guest-1", "guest"),
            Guid.NewGuid(), "cf", [new PersonPreviewReviewPage(ContentfulIds.Entry("page1"), "en-US", null, false)]);

        var granted = await preview.ServeReviewGuestAsync(Read("/entries/page1"), guest, CancellationToken.None);
        Assert.Equal(200, granted.Status);
        // The fake's page carries the title in en-US and de-DE; only the granted en-US value is
        // left.
        var title = JsonNode.Parse(granted.Body)!["fields"]!["title"]!.AsObject();
        Assert.Equal(["en-US"], title.Select(pair => pair.Key));

        // Another page of the same tree is not part of the review, so it is not found.
        var other = await preview.ServeReviewGuestAsync(Read("/entries/page2"), guest, CancellationToken.None);
        Assert.Equal(404, other.Status);

        // An entries collection keeps only what the review reaches.
        var listed = await preview.ServeReviewGuestAsync(Read("/entries", "content_type=page"), guest, CancellationToken.None);
        Assert.Equal(200, listed.Status);
        var items = JsonNode.Parse(listed.Body)!["items"]!.AsArray();
        Assert.Equal(["page1"], items.Select(item => item!["sys"]!["id"]!.GetValue<string>()));
        // The collection query is forwarded with its content_type filter, and the fake answers
        // with both pages, so the narrowing to page1 happens after the API has answered.
        Assert.Contains(Environment + "/entries?content_type=page", api.Asked);
    }

    [Fact]
    public async Task ThePreviewApisRefusalsAreNamedForTheGuest()
    {
        var api = new PreviewApi();
        var preview = new ContentfulReviewGuestPreview(new ContentfulOptions { SpaceId = "space1", Environment = "master" }, api);
        var guest = new PersonPreviewReviewGuest(new ActingSubject(ActingSubjectKind.Person, "guest-1", "guest"),
            Guid.NewGuid(), "cf", [new PersonPreviewReviewPage(ContentfulIds.Entry("page1"), "en-US", null, false)]);

        // A plain upstream 404 goes back to the guest as 404 without a refusal.
        var gone = await preview.ServeReviewGuestAsync(Read("/assets/gone"), guest, CancellationToken.None);
        Assert.Equal(404, gone.Status);
        Assert.Null(gone.Refusal);

        // An upstream 401 reaches the guest as 403 with a refusal code of its own.
        var rejected = await preview.ServeReviewGuestAsync(Read("/assets/locked"), guest, CancellationToken.None);
        Assert.Equal(403, rejected.Status);
        Assert.Equal("preview-review-guest-not-served", rejected.Refusal!.Code);

        // A 429 passes through together with the API's retry delay of three seconds.
        var throttled = await preview.ServeReviewGuestAsync(Read("/assets/busy"), guest, CancellationToken.None);
        Assert.Equal(429, throttled.Status);
        Assert.Equal(TimeSpan.FromSeconds(3), throttled.RetryAfter);
    }

    /// <summary>
    /// Paths are given below the environment prefix, and every read is a GET.
    /// </summary>
    static PersonPreviewRead Read(string path, string query = "") =>
        new("GET", Environment + path, query, null, null, null);

    sealed class PreviewApi : IContentfulPreviewApi
    {
        public List<string> Asked { get; } = [];

        public bool HasKey => true;

        public Task<ContentfulPreviewApiAnswer> GetAsync(string pathAndQuery, CancellationToken cancellationToken)
        {
            Asked.Add(pathAndQuery);
            // Anything after the question mark is ignored when matching, so the entries collection
            // gets the same answer whatever its filter, while Asked keeps the full path and query.
            var path = pathAndQuery.Split('?')[0];
            // The content_types answer marks slug as not localized and title as localized. Any
            // path not listed gets a 404, which covers /assets/gone.
            return Task.FromResult(path switch
            {
                Environment + "/content_types" => new ContentfulPreviewApiAnswer(200, Body("""
                    { "items": [ { "sys": { "id": "page", "type": "ContentType" },
                      "fields": [ { "id": "slug", "localized": false }, { "id": "title", "localized": true } ] } ] }
                    """)),
                Environment + "/entries/page1" => new ContentfulPreviewApiAnswer(200, Page("page1")),
                Environment + "/entries/page2" => new ContentfulPreviewApiAnswer(200, Page("page2")),
                Environment + "/entries" => new ContentfulPreviewApiAnswer(200,
                    new JsonObject { ["total"] = 2, ["items"] = new JsonArray(Page("page1"), Page("page2")) }),
                Environment + "/assets/locked" => new ContentfulPreviewApiAnswer(401, new JsonObject()),
                Environment + "/assets/busy" => new ContentfulPreviewApiAnswer(429, new JsonObject(), TimeSpan.FromSeconds(3)),
                _ => new ContentfulPreviewApiAnswer(404, new JsonObject()),
            });
        }

        /// <summary>
        /// Each page has a slug equal to its id and a title in both en-US and de-DE; the de-DE
        /// value is what the guest's view drops.
        /// </summary>
        static JsonObject Page(string id) => Body($$"""
            { "sys": { "id": "{{id}}", "type": "Entry", "contentType": { "sys": { "id": "page" } } },
              "fields": { "slug": { "en-US": "{{id}}" }, "title": { "en-US": "Title", "de-DE": "Titel" } } }
            """);

        static JsonObject Body(string json) => JsonNode.Parse(json)!.AsObject();
    }
}
