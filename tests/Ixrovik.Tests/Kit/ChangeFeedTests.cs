/*
 * Tests for ContentChangeFeed as its two consumers use it. StoreInvalidationFollower.Follow
 * subscribes a callback that gets only the StoreInvalidation notices whose store matches, and it
 * stops once the returned handle is disposed. ShownItemsChecks.CheckAsync keeps the items of one
 * store, drops those the predicate excludes, and passes the rest to the judge callback. It then
 * calls both forget callbacks and publishes a feed notice for each change the judge reports. A
 * refusal from the judge publishes nothing, and a list with none of the store's items returns
 * ShownItemsCheck.Nothing without calling the judge.
 */
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Xunit;

namespace Ixrovik.Tests.Kit;

public class ChangeFeedTests
{
    /// <summary>
    /// Every ref uses language "en" and the exact version "3", so only the store and the id differ
    /// between items.
    /// </summary>
    static ContentRef Item(string store, Guid id) => new(store, id, "en", VersionSelector.Exact("3"));

    [Fact]
    public void FollowerHearsOnlyItsStoresInvalidationsUntilDisposed()
    {
        var feed = new ContentChangeFeed("typo3-contract:typo3:main");
        var heard = new List<StoreInvalidation>();
        var following = StoreInvalidationFollower.Follow(feed, "typo3:main", heard.Add);

        var ours = new StoreInvalidation(StoreInvalidationReason.HistoryLost);
        feed.Notify(new ChangeNotice("typo3:main", ours, feed.BackendId));
        feed.Notify(new ChangeNotice("typo3:other", new StoreInvalidation(StoreInvalidationReason.Requested), feed.BackendId));
        // Of the three notices, only the first reaches the callback: the second names another
        // store, and the third is a Saved content notice for the followed store, which is not an
        // invalidation.
        feed.Notify(feed.Notice(Item("typo3:main", Guid.NewGuid()), ContentChangeKind.Saved));
        following.Dispose();
        // This invalidation comes after disposal, so it must not be heard.
        feed.Notify(new ChangeNotice("typo3:main", new StoreInvalidation(StoreInvalidationReason.Requested), feed.BackendId));

        // Assert.Same shows that the follower passes on the StoreInvalidation instance itself.
        Assert.Same(ours, Assert.Single(heard));
    }

    [Fact]
    public async Task ShownItemsCheckJudgesOwnItemsAndAnnouncesWhatChanged()
    {
        var feed = new ContentChangeFeed("magnolia-contract:magnolia:main");
        var notices = new List<ChangeNotice>();
        using var _ = feed.Subscribe(notices.Add);
        Guid root = Guid.NewGuid(), kept = Guid.NewGuid(), gone = Guid.NewGuid();
        IReadOnlyList<ContentRef>? judged = null;
        var forgotten = new List<Guid>();

        // Of the four items, root is excluded by the predicate and the last by its store, so the
        // judge gets kept and gone in their original order.
        var check = await ShownItemsChecks.CheckAsync(
            [Item("magnolia:main", root), Item("magnolia:main", kept), Item("magnolia:main", gone), Item("elsewhere", Guid.NewGuid())],
            "magnolia:main",
            id => id == root,
            (items, _) =>
            {
                judged = items;
                // The judge reports gone as Gone and returns items.Count, which is 2, as the
                // judged count.
                return Task.FromResult(new ShownItemsCheck([new ShownItemChange(items.Single(i => i.ItemId == gone), ShownItemChangeKind.Gone)], items.Count));
            },
            forgotten.Add,
            forgotten.Add,
            feed);

        Assert.Equal([kept, gone], judged!.Select(i => i.ItemId));
        Assert.Equal(2, check.Judged);
        // Both forget callbacks append to the same list, so gone shows up twice: each callback was
        // called once, for gone alone.
        Assert.Equal([gone, gone], forgotten);
        var notice = Assert.Single(notices);
        // A Gone change is published on the feed as an Unpublished notice.
        Assert.Equal((gone, ContentChangeKind.Unpublished), (notice.Item.ItemId, notice.Kind));
    }

    [Fact]
    public async Task RefusedJudgmentClaimsNothing()
    {
        var feed = new ContentChangeFeed("umbraco-contract:umbraco:main");
        var notices = new List<ChangeNotice>();
        using var _ = feed.Subscribe(notices.Add);

        // Both forget callbacks throw, so the test fails if a refusal leads CheckAsync to call
        // either one.
        var check = await ShownItemsChecks.CheckAsync(
            [Item("umbraco:main", Guid.NewGuid())], "umbraco:main", _ => false,
            (_, _) => Task.FromResult(new ShownItemsCheck([], 0, "not linked")),
            _ => throw new InvalidOperationException(), _ => throw new InvalidOperationException(), feed);

        Assert.Equal("not linked", check.Refusal);
        Assert.Empty(notices);
        // No item belongs to the store, and the judge throws if called, so returning the shared
        // Nothing instance shows that CheckAsync returns before judging.
        Assert.Same(ShownItemsCheck.Nothing, await ShownItemsChecks.CheckAsync(
            [Item("elsewhere", Guid.NewGuid())], "umbraco:main", _ => false,
            (_, _) => throw new InvalidOperationException(), _ => { }, _ => { }, feed));
    }
}
