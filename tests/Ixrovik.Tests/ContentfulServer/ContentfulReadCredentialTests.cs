using System.Diagnostics;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Server.Reads;
using Ixrovik.Integrations.Mounts;
using Ixrovik.Server.Content;
using Ixrovik.Users;
using Xunit;

namespace Ixrovik.Tests.ContentfulServer;

public class ContentfulReadCredentialTests
{
    private static readonly ContentfulMountIdentity Mount =
        new("site", "store", new ContentfulStoreBinding("space", "master", "master"), 1);

    private static readonly ActingSubject Editor = new(ActingSubjectKind.Person, "u-1", "editor");

    private sealed class Tokens(Func<string, LinkedTokenLookup> lookup) : ILinkedCmsTokenSource
    {
        public List<string> Scopes { get; } = [];

        public LinkedTokenLookup TryGetToken(string provider, string scope, string database, ActingSubject subject)
        {
            Scopes.Add(provider + "|" + scope);
            return lookup(scope);
        }

        public Task<LinkedCmsUserLookup> CmsUserOfAsync(string provider, string scope, ActingSubject subject, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<LinkedPeopleLookup> PeopleLinkedToAsync(string provider, string scope, string cmsUserId, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }

    [Fact]
    public void LinkedAccountOfTheMountSpaceIsTheActiveCredentialKeptUnderItsId()
    {
        var tokens = new Tokens(_ => new LinkedTokenLookup(LinkedTokenStatus.Linked, "token-7", 7));

        var resolution = new LinkedCmsContentfulReadCredentialSource(tokens).Resolve(Mount, Editor);

        Assert.Equal(ContentfulReadCredentialStatus.Active, resolution.Status);
        Assert.Equal(("token-7", "linked:7", 7L), (resolution.Credential!.Token, resolution.Credential.CacheIdentity, resolution.Credential.LinkedCredentialId));
        Assert.Equal(["contentful|contentful:space/master"], tokens.Scopes);
    }

    [Fact]
    public void NoLinkBlankTokenOrUnreadableVaultGiveNoCredential()
    {
        var notLinked = new LinkedCmsContentfulReadCredentialSource(new Tokens(_ => new LinkedTokenLookup(LinkedTokenStatus.NotLinked))).Resolve(Mount, Editor);
        Assert.Equal(ContentfulReadCredentialStatus.NotLinked, notLinked.Status);

        var answers = new Func<string, LinkedTokenLookup>[]
        {
            _ => new LinkedTokenLookup(LinkedTokenStatus.Linked, " ", 3),
            _ => new LinkedTokenLookup(LinkedTokenStatus.Unavailable),
            _ => throw new InvalidOperationException("vault down"),
        };

        foreach (var answer in answers)
        {
            var resolution = new LinkedCmsContentfulReadCredentialSource(new Tokens(answer)).Resolve(Mount, Editor);
            Assert.Equal(ContentfulReadCredentialStatus.Unavailable, resolution.Status);
            Assert.Null(resolution.Credential);
        }
    }

    private sealed class Note(string line) : IPersonReadActivityNote
    {
        public int Described { get; private set; }

        public string Describe()
        {
            Described++;
            return line;
        }
    }

    [Fact]
    public void ReadNotesGoOntoTheCurrentActivityOnly()
    {
        var outside = new Note("session=open");
        PersonReadActivity.Note("store", outside);
        Assert.Equal(0, outside.Described);

        using var activity = new Activity("request").Start();
        PersonReadActivity.Note("store", new Note("session=refused(NotLinked)"));

        var written = Assert.Single(activity.Events);
        Assert.Equal(PersonReadActivity.EventName, written.Name);
        Assert.Equal(
            [new("store", "store"), new("read", "session=refused(NotLinked)")],
            written.Tags.Select(tag => new KeyValuePair<string, string?>(tag.Key, tag.Value as string)));
    }
}
