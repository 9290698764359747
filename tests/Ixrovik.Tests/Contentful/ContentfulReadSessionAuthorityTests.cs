/*
 * Checks the read-session authority that decides whether the acting person may read a mount, and
 * checks how preview requests are typed. Authority assembles it from small fakes: a subject
 * accessor, a linked-credential source, a service source, a grant answer, a counting probe, a
 * fresh proof cache, an optional health sink and an optional guest lookup. Resolving picks a
 * credential for the access mode and proves it. ProveAsync on a resolved session is expected to
 * reuse the kept proof rather than probe again. The last two tests cover how preview paths and
 * query strings map to a request kind, id, fields and search.
 */
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Preview;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Extensions.Preview;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Users;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulReadSessionAuthorityTests
{
    private static readonly ContentfulMountIdentity Mount =
        new("site", "store", new ContentfulStoreBinding("space", "master", "master"), 1);

    private static readonly ActingSubject Editor = new(ActingSubjectKind.Person, "u-1", "editor");

    /// <summary>
    /// A linked credential with id 7. Its identity "linked:7" appears in the cache key, and 7 is
    /// what the health sink receives when the probe answers 401.
    /// </summary>
    private static readonly ContentfulReadCredential Linked = new("token-7", "linked:7", LinkedCredentialId: 7);

    private sealed class Subjects(ActingSubject? current) : IActingSubjectAccessor
    {
        /// <summary>
        /// Returns the subject it was given, which Authority defaults to Editor.
        /// </summary>
        public ActingSubject Current => current!;
    }

    private sealed class LinkedSource(ContentfulReadCredentialResolution answer) : IContentfulLinkedReadCredentialSource
    {
        /// <summary>
        /// Gives the same answer whatever the mount and subject.
        /// </summary>
        public ContentfulReadCredentialResolution Resolve(ContentfulMountIdentity mount, ActingSubject subject) => answer;
    }

    private sealed class ServiceSource : IContentfulServiceReadCredentialSource
    {
        public ContentfulReadCredentialResolution Resolve(ContentfulMountIdentity mount) =>
            ContentfulReadCredentialResolution.Active(new ContentfulReadCredential("service", "service:space"));
    }

    private sealed class Grants(bool granted) : IServiceReadGrants
    {
        public Task<bool> IsGrantedAsync(MountIdentity mount, string storeId, string subjectId, CancellationToken cancellationToken = default) =>
            Task.FromResult(granted);
    }

    private sealed class Probe(ContentfulReadVerification answer) : IContentfulReadAuthorityProbe
    {
        /// <summary>
        /// Counts probes, so a test can tell a fresh check apart from a proof served from the cache
        /// or a guest read.
        /// </summary>
        public int Calls { get; private set; }

        public ValueTask<ContentfulReadVerification> VerifyAsync(ContentfulMountIdentity mount, ContentfulReadCredential credential,
            ActingSubject subject, CancellationToken cancellationToken = default)
        {
            Calls++;
            return ValueTask.FromResult(answer);
        }
    }

    private sealed class Health : ILinkedCmsTokenHealthSink
    {
        /// <summary>
        /// Collects the credential ids marked broken; validations are not recorded.
        /// </summary>
        public List<long> Broken { get; } = [];

        public Task MarkBrokenAsync(long credentialId, string reason, CancellationToken cancellationToken = default)
        {
            Broken.Add(credentialId);
            return Task.CompletedTask;
        }

        public Task MarkValidatedAsync(long credentialId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Each dependency is a fake with a fixed answer. By default the subject is Editor, the grant
    /// is given, the linked source yields Linked, no health sink is set and no guest lookup is
    /// used. Each call creates its own proof cache, so no proof carries over between tests.
    /// </summary>
    private static ContentfulReadSessionAuthority Authority(
        Probe probe, ActingSubject? subject = null, bool granted = true, ContentfulReadCredentialResolution? linked = null,
        Health? health = null, Func<ActingSubject, ContentfulReadCredential?>? guests = null) =>
        new(new Subjects(subject ?? Editor), new LinkedSource(linked ?? ContentfulReadCredentialResolution.Active(Linked)),
            new ServiceSource(), new Grants(granted), probe, ContentfulReadSessionAuthority.NewProofCache(), health,
            reviewGuests: guests);

    [Fact]
    public async Task PersonReadIsProvedOnceThenServedFromTheKeptProof()
    {
        var probe = new Probe(ContentfulReadVerification.Verified);
        var authority = Authority(probe);

        // The first resolve probes once and keeps the proof.
        var first = await authority.ResolveAsync(Mount, ContentfulReadAccessMode.LinkedUserLink);
        var again = await authority.ProveAsync(first.Session!);

        Assert.True(first.IsResolved);
        Assert.Equal(ContentfulReadProof.Probed, first.Session!.Proof);
        // The key joins the mount, the mode, the subject id u-1 and the credential identity, not
        // the token.
        Assert.Equal(new ContentfulReadCacheKey(Mount, ContentfulReadAccessMode.LinkedUserLink, "u-1", "linked:7"), first.Session.CacheKey);
        Assert.Equal(ContentfulReadSessionStatus.Authorized, again.Status);
        // There is still only one probe after ProveAsync, so the second proof came from the cache.
        Assert.Equal(1, probe.Calls);
    }

    [Fact]
    public async Task RefusalsNameTheirReasonAndCarryNoSession()
    {
        var health = new Health();
        // Four refusals, one per cause: an unknown subject, a service read whose grant is denied,
        // a linked credential the probe rejects with 401, and a linked source with no credential
        // available.
        var unknown = await Authority(new Probe(ContentfulReadVerification.Verified), ActingSubject.Unknown)
            .ResolveAsync(Mount, ContentfulReadAccessMode.LinkedUserLink);
        var denied = await Authority(new Probe(ContentfulReadVerification.Verified), granted: false)
            .ResolveAsync(Mount, ContentfulReadAccessMode.ServiceGrant);
        var revoked = await Authority(new Probe(ContentfulReadVerification.Unauthorized401), health: health)
            .ResolveAsync(Mount, ContentfulReadAccessMode.LinkedUserLink);
        var unavailable = await Authority(new Probe(ContentfulReadVerification.Verified), linked: ContentfulReadCredentialResolution.Unavailable)
            .ResolveAsync(Mount, ContentfulReadAccessMode.LinkedUserLink);

        Assert.Equal(ContentfulReadSessionStatus.IdentityUnknown, unknown.Status);
        Assert.Equal(ContentfulReadSessionStatus.GrantDenied, denied.Status);
        Assert.Equal(ContentfulReadSessionStatus.Unauthorized401, revoked.Status);
        Assert.Equal(ContentfulReadSessionStatus.CredentialUnavailable, unavailable.Status);
        Assert.All(new[] { unknown, denied, revoked, unavailable }, refused => Assert.Null(refused.Session));
        // Only the 401 case reports its credential, 7, to the health sink.
        Assert.Equal([7L], health.Broken);
    }

    [Fact]
    public async Task AReviewGuestReadsWithItsOwnKeyWithoutAProbe()
    {
        var probe = new Probe(ContentfulReadVerification.Forbidden403);
        var guestKey = new ContentfulReadCredential("guest-key", "guest:1");
        // The lookup returns a guest key for u-1, which is Editor's id, so the resolve takes the
        // guest path.
        var authority = Authority(probe, guests: subject => subject.SubjectId == "u-1" ? guestKey : null);

        var resolved = await authority.ResolveAsync(Mount, ContentfulReadAccessMode.LinkedUserLink);
        var proved = await authority.ProveAsync(resolved.Session!);

        Assert.Equal(ContentfulReadProof.ReviewGuest, resolved.Session!.Proof);
        Assert.True(proved.IsAuthorized);
        // The probe is set to answer 403, yet the guest read is authorized and the probe is never
        // called.
        Assert.Equal(0, probe.Calls);
    }

    /// <summary>
    /// The environment segment is optional, as the entries case without it shows. An id is read
    /// only when the path ends on a single resource.
    /// </summary>
    [Theory]
    [InlineData("/spaces/s1/environments/master/entries/abc", "Entry", "abc")]
    [InlineData("/spaces/s1/entries", "Entries", null)]
    [InlineData("/spaces/s1", "Space", null)]
    [InlineData("/spaces/s1/environments/master/content_types/page", "ContentType", "page")]
    public void PreviewPathsNameTheirKindAndId(string path, string kind, string? id)
    {
        // Only the method, path and query are given; the other three arguments are null.
        var request = ContentfulPreviewKinds.TypeFor(new PersonPreviewRead("GET", path, "", null, null, null));

        Assert.Equal(kind, request.Kind.ToString());
        Assert.Equal(id, request.Id);
    }

    [Fact]
    public void PreviewQueryKeepsUnknownAndInvalidPairsInTheSearch()
    {
        var request = ContentfulPreviewKinds.TypeFor(new PersonPreviewRead(
            "GET", "/spaces/s1/entries", "content_type=page&locale=de&include=11&fields.title=x", null, null, null));

        // content_type and locale are read into their own fields. The include value is not taken,
        // so the default applies, and that pair stays in the search together with the unrecognized
        // fields.title pair.
        Assert.Equal("page", request.ContentTypeId);
        Assert.Equal("de", request.Locale);
        Assert.Equal(ContentfulPreviewKinds.DefaultInclude, request.Include);
        Assert.Equal(["include", "fields.title"], request.Search.Select(pair => pair.Key));
        // A path to a kind the preview does not type, here webhooks, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ContentfulPreviewKinds.TypeFor(
            new PersonPreviewRead("GET", "/spaces/s1/webhooks", "", null, null, null)));
    }
}
