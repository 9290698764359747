using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Contentful;
using Ixrovik.Contentful.Cda;
using Ixrovik.Contentful.Cma;
using Ixrovik.Contentful.Contracts;
using Ixrovik.Providers;
using Xunit;

namespace Ixrovik.Tests.Contentful;

/// <summary>
/// How an entry's versions page: pages count from 0, the current draft holds the listing's first place,
/// and the snapshots follow it newest first.
/// </summary>
public class ContentfulVersionHistoryPagingTests
{
    const string Store = "cf-history";

    static readonly ActingSubject Person = new(ActingSubjectKind.Person, "p1", "editor");

    static readonly CdaContentType Article = JsonSerializer.Deserialize<CdaContentType>("""
        { "sys": { "id": "article", "type": "ContentType" }, "name": "Article",
          "fields": [ { "id": "title", "name": "Title", "type": "Symbol", "localized": true } ] }
        """, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    static readonly Guid ItemId = ContentfulIds.Entry("entry-1");

    [Fact]
    public async Task TheDraftLeadsPageZeroAndTheSnapshotsFollowAtTheirPlaces()
    {
        var (history, asked) = History();
        var item = new ContentRef(Store, ItemId, "en-US", VersionSelector.Current);

        var first = await history.ListAsync(item, Person, 0, 2);
        Assert.Null(first.Refusal);
        Assert.Equal(6, first.Total);
        Assert.Equal(["draft", "s1"], first.Entries.Select(entry => entry.VersionId));
        Assert.True(first.Entries[0].IsCurrentDraft);
        // The newest snapshot is the published state of a published entry.
        Assert.True(first.Entries[1].IsCurrentPublished);

        var second = await history.ListAsync(item, Person, 1, 2);
        Assert.Equal(["s2", "s3"], second.Entries.Select(entry => entry.VersionId));
        Assert.False(second.Entries[0].IsCurrentPublished);
        var last = await history.ListAsync(item, Person, 2, 2);
        Assert.Equal(["s4", "s5"], last.Entries.Select(entry => entry.VersionId));
        Assert.Equal([(0, 1), (1, 2), (3, 2)], asked);

        // A page of one holds the draft alone; the listing is still asked, for its total.
        var draftOnly = await history.ListAsync(item, Person, 0, 1);
        Assert.Equal(["draft"], draftOnly.Entries.Select(entry => entry.VersionId));
        Assert.Equal(6, draftOnly.Total);

        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => history.ListAsync(item, Person, -1, 2));
    }

    static (ContentfulVersionHistory History, List<(int Skip, int Limit)> Asked) History()
    {
        var asked = new List<(int, int)>();
        var gateway = DispatchProxy.Create<ICmaGateway, Space>();
        ((Space)(object)gateway).Asked = asked;
        var entries = new Entries();
        var mount = new Mount();
        var access = new ContentfulContentAccess(Store, new ContentfulAccessAuthority(mount));
        var capabilities = new StoreOperationCapabilities(Store, new ContentCapabilitySet(true, []), []);
        var editable = new ContentfulEditableContent("contentful:" + Store, entries, gateway, capabilities, access, mount);
        return (new ContentfulVersionHistory(editable, access, entries, gateway, mount), asked);
    }

    /// <summary>An entry at version 6, published at 5, with five snapshots s1 (newest) to s5.</summary>
    public class Space : DispatchProxy
    {
        internal List<(int, int)> Asked { get; set; } = [];

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case nameof(ICmaGateway.GetEntryAsync):
                    return Task.FromResult(new CmaEntry(6, new JsonObject { ["title"] = new JsonObject { ["en-US"] = "Title" } })
                    {
                        SysState = new CmaSysState(6, 5),
                    });
                case nameof(ICmaGateway.GetEntrySnapshotsAsync):
                    var skip = (int)args![1]!;
                    var limit = (int)args[2]!;
                    Asked.Add((skip, limit));
                    var items = Enumerable.Range(1, 5)
                        .Select(n => new CmaEntrySnapshot("s" + n, DateTimeOffset.UnixEpoch.AddDays(10 - n), null, new JsonObject(), 6 - n))
                        .Skip(skip).Take(limit).ToList();
                    return Task.FromResult(new CmaEntrySnapshotPage(5, items) { Skip = skip });
                default:
                    throw new NotSupportedException(method.Name);
            }
        }
    }

    sealed class Mount : IContentfulMountAttribution
    {
        public bool RequiresLinkedUser => false;
        public bool CanWrite => true;
        public bool HasServiceCredential => true;
        public ActingSubject? ActingSubject => Person;
        public bool HasActiveLink(ActingSubject subject) => false;
        public bool HasServiceGrant(ActingSubject subject) => subject.SubjectId == Person.SubjectId;
    }

    sealed class Entries : IContentfulPilotEntries
    {
        public string StoreId => Store;
        public IReadOnlyList<string> Locales => ["en-US"];
        public string DefaultLocale => "en-US";

        public ContentfulPilotEntry? Find(Guid itemId) =>
            itemId == ItemId ? new ContentfulPilotEntry(ItemId, "entry-1", Article, "Entry one") : null;

        public CdaContentType? FindType(string typeKey) => null;
        public IReadOnlyList<CdaContentType> CreatableUnder(Guid parentId) => [];
    }
}
