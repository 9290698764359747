/*
 * Tests for Magnolia person preview and review-guest preview against a scripted author server.
 * MountAsync connects a MagnoliaMount through a ConnectorClient to the Author handler, with a
 * fixed person link and an optional reviewer user. Person preview reads a delivery path as the
 * Magnolia user linked to the person. Review-guest preview reads it as the mount's reviewer user.
 * Each refusal case checks its status and code, and checks that the author recorded no read.
 */
using System.Net;
using System.Text;
using Ixrovik.Content;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Http;
using Ixrovik.Magnolia.Preview;
using Ixrovik.Preview.Protocol.ReviewScopes;
using Ixrovik.Users;
using Xunit;

namespace Ixrovik.Tests.Magnolia;

public class MagnoliaPreviewTests
{
    /// <summary>
    /// The same id is given to the endpoint and returned in the status answer.
    /// </summary>
    static readonly Guid Installation = Guid.Parse("5b0e3f52-8c1d-4c7e-9a55-2f6f8a1d0c11");
    static readonly ActingSubject Ann = new(ActingSubjectKind.Person, "p-ann", "ann");

    // Answers as a Magnolia author with the connector installed; every preview read is recorded with the user it was signed for.
    sealed class Author : HttpMessageHandler
    {
        /// <summary>
        /// Each recorded read holds the path and the Subject header the request was signed for, or
        /// null if it had none.
        /// </summary>
        public List<(string Path, string? Subject)> Reads { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = request.RequestUri!.AbsolutePath;
            // Health, status and schema get fixed answers, and every other path gets the same page
            // JSON.
            string json = path switch
            {
                "/.rest/health/ready" => "{}",
                "/.rest/ixrovik/v1/status" => $$"""{"installation":"{{Installation:D}}","version":"1","evidence":{"protected":true},"roles":{"ixrovik-person":true},"workspaces":["website"]}""",
                "/.rest/ixrovik/v1/schema" => """{"workspaces":["website"],"site":{"name":"travel","locales":[{"code":"en","suffix":""}],"default":"en"}}""",
                _ => """{"page":"home"}""",
            };
            // Only delivery paths and whoami are recorded, so connection reads do not count as
            // preview reads.
            if (path.StartsWith("/.rest/ixrovik/v1/delivery/", StringComparison.Ordinal) || path == "/.rest/ixrovik/v1/whoami")
                Reads.Add((path, request.Headers.TryGetValues(ConnectorHeaders.Subject, out var subject) ? subject.Single() : null));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Returns the same link for any scope and person; PeopleLinkedToAsync throws, so any test that
    /// reaches it fails.
    /// </summary>
    sealed class Links(MountPersonLink link) : IMountPersonLinks
    {
        public MountPersonLink LinkOf(string scope, ActingSubject person) => link;

        public Task<LinkedPeopleLookup> PeopleLinkedToAsync(string scope, string user, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// The review scope key is set only when a reviewer user is given, so a mount without one has
    /// neither.
    /// </summary>
    static async Task<MagnoliaMount> MountAsync(Author author, MountPersonLink link, string? reviewUser = null)
    {
        var client = new ConnectorClient(new HttpClient(author), new ConnectorEndpoint
        {
            BaseUri = new Uri("http://127.0.0.1:5081/"),
            Root = "/.rest/ixrovik/v1/",
            Scheme = MagnoliaConnector.Scheme,
            KeyId = "key-1",
            Key = Enumerable.Range(1, 32).Select(b => (byte)b).ToArray(),
            Installation = Installation.ToString("D"),
        }, SlidingWindowPacer.Unlimited);
        var signing = ReviewScopeSigningKey.Generate();
        return new MagnoliaMount(new MagnoliaStoreSetup
        {
            Mount = MountIdentity.Of("magnolia", "travel"),
            Name = "Travel",
            Installation = await MagnoliaInstallation.ConnectAsync(client, CancellationToken.None),
            Client = client,
            IssuedIds = new InMemoryIssuedIdRows(),
            PersonLinks = new Links(link),
            ReviewUser = reviewUser,
            ReviewScopeKey = reviewUser is null ? null : () => signing,
        });
    }

    /// <summary>
    /// A GET on the path with an empty query and no other parts set.
    /// </summary>
    static PersonPreviewRead Read(string path) => new("GET", path, "", null, null, null);

    /// <summary>
    /// A guest acting as Ann, scoped to "magnolia:travel" and allowed the given pages.
    /// </summary>
    static PersonPreviewReviewGuest Guest(params PersonPreviewReviewPage[] pages) =>
        new(Ann, Guid.NewGuid(), "magnolia:travel", pages);

    [Fact]
    public async Task Person_preview_reads_the_delivery_path_as_the_persons_linked_Magnolia_user()
    {
        var author = new Author();
        // Ann is linked to the Magnolia user "ann.magnolia".
        var preview = new MagnoliaPersonPreview(await MountAsync(author, MountPersonLink.Linked(1, "ann.magnolia")));

        var answer = await preview.ServeAsync(Read("/.rest/ixrovik/v1/delivery/website/home"), Ann, CancellationToken.None);

        Assert.Equal(200, answer.Status);
        Assert.Equal("""{"page":"home"}""", Encoding.UTF8.GetString(answer.Body));
        // The single recorded read was signed with the linked user as its subject.
        Assert.Equal(("/.rest/ixrovik/v1/delivery/website/home", "ann.magnolia"), author.Reads.Single());
    }

    [Fact]
    public async Task Person_preview_refuses_a_path_outside_the_connector_and_a_person_not_linked_without_reading()
    {
        var author = new Author();
        var preview = new MagnoliaPersonPreview(await MountAsync(author, MountPersonLink.NotLinked));

        // The bare delivery prefix names no item and gets 404, while an unlinked person is refused
        // with 403 even for whoami.
        var unserved = await preview.ServeAsync(Read("/.rest/ixrovik/v1/delivery/"), Ann, CancellationToken.None);
        var unlinked = await preview.ServeAsync(Read("/.rest/ixrovik/v1/whoami"), Ann, CancellationToken.None);

        Assert.Equal((404, "magnolia.preview-not-served"), (unserved.Status, unserved.Refusal!.Code));
        Assert.Equal((403, PersonPreviewRefusalCodes.PersonRefused), (unlinked.Status, unlinked.Refusal!.Code));
        // Both refusals come before any read reaches the author.
        Assert.Empty(author.Reads);
    }

    [Fact]
    public async Task Review_guest_preview_reads_as_the_mounts_reviewer_user()
    {
        var author = new Author();
        // The person is not linked, so the read can only be made as the reviewer user.
        var preview = new MagnoliaReviewGuestPreview(await MountAsync(author, MountPersonLink.NotLinked, reviewUser: "reviewer"));

        var answer = await preview.ServeReviewGuestAsync(
            Read("/.rest/ixrovik/v1/delivery/website/home"), Guest(new PersonPreviewReviewPage(Guid.NewGuid(), "en", null, true)), CancellationToken.None);

        Assert.Equal(200, answer.Status);
        // The read is signed with the reviewer user as its subject, not a user linked to Ann.
        Assert.Equal(("/.rest/ixrovik/v1/delivery/website/home", "reviewer"), author.Reads.Single());
    }

    [Fact]
    public async Task Review_guest_is_refused_for_an_empty_review_and_for_a_mount_without_a_reviewer_user()
    {
        var author = new Author();
        var page = new PersonPreviewReviewPage(Guid.NewGuid(), "en", null, false);
        var withReviewer = new MagnoliaReviewGuestPreview(await MountAsync(author, MountPersonLink.NotLinked, reviewUser: "reviewer"));
        var withoutReviewer = new MagnoliaReviewGuestPreview(await MountAsync(author, MountPersonLink.NotLinked));

        // A guest with no pages is refused even though the mount has a reviewer user.
        var empty = await withReviewer.ServeReviewGuestAsync(Read("/.rest/ixrovik/v1/delivery/website/home"), Guest(), CancellationToken.None);
        // Here the guest has a page, but the mount names no reviewer user.
        var noReviewer = await withoutReviewer.ServeReviewGuestAsync(Read("/.rest/ixrovik/v1/delivery/website/home"), Guest(page), CancellationToken.None);

        Assert.Equal((403, "magnolia.preview-review-guest-not-served"), (empty.Status, empty.Refusal!.Code));
        Assert.Contains("no page", empty.Refusal.Message);
        Assert.Equal((403, "magnolia.preview-review-guest-not-served"), (noReviewer.Status, noReviewer.Refusal!.Code));
        Assert.Contains("names no reviewer user", noReviewer.Refusal.Message);
        // Neither refusal reads from the author.
        Assert.Empty(author.Reads);
    }
}
