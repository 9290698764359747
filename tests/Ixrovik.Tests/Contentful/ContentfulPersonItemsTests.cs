/*
 * Checks the per-person cache of edited items. An editing view is kept under the key of the call's
 * pinned credential and served back only for the same credential, entry and version. A written
 * entry is held until a gone notice arrives. Entry documents and credential identities are read
 * the way the cache needs them. Items builds each instance over a fresh cache and a fixed mount,
 * and keys calls by the identity of their pinned credential, so a call without one has no key.
 */
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.ReadAuthority;
using Ixrovik.Contentful.Reader;
using Xunit;

namespace Ixrovik.Tests.Contentful;

public class ContentfulPersonItemsTests
{
    private static readonly ContentfulMountIdentity Mount =
        new("site", "store", new ContentfulStoreBinding("space", "master", "master"), 1);

    private static readonly ActingSubject Editor = new(ActingSubjectKind.Person, "u-1", "editor");

    private static ContentfulPersonItems Items() =>
        new(new ContentfulPersonItemCache(), () => Mount, ContentfulReadAccessMode.LinkedUserLink,
            call => call?.PinnedCredential is { } pinned ? ContentfulPersonItems.IdentityOf(pinned) : null);

    /// <summary>
    /// Each credential id gives its own linked identity, so As(1) and As(2) stand for two
    /// credentials held by the same editor.
    /// </summary>
    private static CmaCallContext As(long credentialId) =>
        new(Editor) { PinnedCredential = new CmaCredential("token-" + credentialId, new CredentialRef(credentialId, "editor", "u-1")) };

    /// <summary>
    /// The version is also written into the title, so version 4 gives "v4".
    /// </summary>
    private static CmaEntry Entry(int version) =>
        new(version, new JsonObject { ["title"] = new JsonObject { ["en-US"] = "v" + version } });

    [Fact]
    public void EditingViewIsServedOnlyToItsCredentialAtItsVersion()
    {
        var items = Items();
        // The trailing "page" is the content type id, and it comes back inside the view's source
        // document.
        items.KeepEditingView(As(1), "e1", Entry(4), "page");

        Assert.Equal(4, items.EditingViewAt(As(1), "e1", 4)?.Version);
        Assert.Equal("page", items.EditingViewAt(As(1), "e1", 4)!.SourceDocument!["sys"]!["contentType"]!["sys"]!["id"]!.GetValue<string>());
        // A version other than the kept one misses, and so does another credential asking for the
        // same entry and version.
        Assert.Null(items.EditingViewAt(As(1), "e1", 5));
        Assert.Null(items.EditingViewAt(As(2), "e1", 4));
        Assert.Equal(4, items.KeptVersionOf(As(1), "e1"));
    }

    [Fact]
    public void CallWithoutCredentialIdentityKeepsNothing()
    {
        var items = Items();
        // This call has no pinned credential, so the key function given to Items returns null.
        var anonymous = new CmaCallContext(Editor);

        Assert.Null(items.KeyOf(anonymous));
        // Keeping under a null key stores nothing, so Holds then reports nothing for e1.
        items.KeepEditingView(anonymous, "e1", Entry(2));
        Assert.False(items.Holds(ContentfulResourceKind.Entry, "e1"));
    }

    [Fact]
    public void WrittenEntryIsHeldUntilItIsGone()
    {
        var items = Items();
        items.KeepWritten(As(1), "e1", Entry(7), "page");
        Assert.True(items.Holds(ContentfulResourceKind.Entry, "e1"));
        // A written entry is also served as the editing view at its own version.
        Assert.Equal(7, items.EditingViewAt(As(1), "e1", 7)?.Version);

        // After the gone notice, both Holds and the editing view lose the entry.
        items.NoteGone(ContentfulResourceKind.Entry, "e1");

        Assert.False(items.Holds(ContentfulResourceKind.Entry, "e1"));
        Assert.Null(items.EditingViewAt(As(1), "e1", 7));
    }

    [Fact]
    public void EntryOfReadsVersionAndPublicationFromTheDocument()
    {
        // The version comes from sys.version and the published version from sys.publishedVersion.
        // A JSON null archivedVersion reads as null, and the fields come through keyed by field
        // and then by locale.
        var entry = ContentfulPersonItems.EntryOf(JsonNode.Parse(
            """{"sys":{"id":"e1","version":5,"publishedVersion":4,"archivedVersion":null},"fields":{"title":{"en-US":"T"}}}""")!.AsObject());

        Assert.Equal(5, entry.Version);
        Assert.Equal(4, entry.SysState!.PublishedVersion);
        Assert.Null(entry.SysState.ArchivedVersion);
        Assert.Equal("T", entry.Fields["title"]!["en-US"]!.GetValue<string>());
    }

    [Fact]
    public void CredentialIdentityNeverCarriesTheToken()
    {
        // An unlinked credential has no id. The assertions show that its identity depends on the
        // token alone: the token text never appears in it, the same token gives the same identity
        // whatever the other parts of the reference, and another token gives another identity.
        var linked = ContentfulPersonItems.IdentityOf(new CmaCredential("secret", new CredentialRef(9, null, null)));
        var unlinked = ContentfulPersonItems.IdentityOf(new CmaCredential("secret", new CredentialRef(null, null, null)));

        // A linked credential is named by its id, so id 9 gives "linked:9".
        Assert.Equal("linked:9", linked);
        Assert.DoesNotContain("secret", unlinked);
        Assert.Equal(unlinked, ContentfulPersonItems.IdentityOf(new CmaCredential("secret", new CredentialRef(null, "x", "y"))));
        Assert.NotEqual(unlinked, ContentfulPersonItems.IdentityOf(new CmaCredential("other", new CredentialRef(null, null, null))));
    }
}
