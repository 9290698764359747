using System.Text;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Preview;
using Ixrovik.Extensions.Preview;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// A review guest's preview read as a linked-user mount serves it: an entry the review does not
/// reach, and a preview key Contentful refuses.
/// </summary>
public class ContentfulReviewGuestPreviewTests
{
    private static readonly PersonPreviewRead EntryRead =
        new("GET", "/spaces/space1/environments/master/entries/other", "", null, null, null);

    [Fact]
    public async Task AnEntryOutsideTheReviewIsNotFoundAndARefusedKeyIsNotServed()
    {
        var guest = new PersonPreviewReviewGuest(ContentfulProviderMediaTests.Editor, Guid.NewGuid(),
            ContentfulProviderMediaTests.StoreId, [new PersonPreviewReviewPage(Guid.NewGuid(), "*", null, false)]);
        var api = new PreviewApi();
        using var provider = new ContentfulItemProvider(
            new ContentfulOptions { SpaceId = "space1", ManagementToken = "cma-token", WriteAttribution = ContentfulOptions.LinkedUserWriteAttribution },
            NullLogger.Instance, cmaGateway: new ContentfulProviderMediaTests.Space().Gateway());
        provider.ServeReviewGuests(api);
        var preview = ContentfulReviewGuestPreview.For(provider)!;

        // Contentful answers the entry, but the review names another page, so the guest is told it is not there.
        api.Answer = new ContentfulPreviewApiAnswer(200, new JsonObject { ["sys"] = new JsonObject { ["id"] = "other", ["type"] = "Entry" } });
        var outside = await preview.ServeReviewGuestAsync(EntryRead, guest, CancellationToken.None);
        Assert.Equal(404, outside.Status);
        Assert.Equal("/spaces/space1/environments/master/entries/other", api.Asked);

        // Contentful refusing the key the mount holds is answered 403 with the borrower-facing words.
        api.Answer = new ContentfulPreviewApiAnswer(401, new JsonObject());
        var refused = await preview.ServeReviewGuestAsync(EntryRead, guest, CancellationToken.None);
        Assert.Equal(403, refused.Status);
        Assert.Equal("preview-review-guest-not-served", refused.Refusal!.Code);
        Assert.Contains("space1/master", Encoding.UTF8.GetString(refused.Body));
    }

    private sealed class PreviewApi : IContentfulPreviewApi
    {
        public ContentfulPreviewApiAnswer Answer { get; set; } = null!;

        public string? Asked { get; private set; }

        public bool HasKey => true;

        public Task<ContentfulPreviewApiAnswer> GetAsync(string pathAndQuery, CancellationToken cancellationToken)
        {
            Asked = pathAndQuery;
            return Task.FromResult(Answer);
        }
    }
}
