/*
 * Checks that three trigger kinds accept or reject a JSON filter string against one event's data,
 * and that their prompts carry details of that event. Each test builds one trigger and a
 * TriggerEventData, then calls MatchesFilter with filters that agree with the event, disagree with
 * it, or fail to parse. As the asserts show, value matches ignore case: "done" matches "Done" and
 * "approved" matches "Approved".
 */
using System;
using System.Collections.Generic;
using Ixrovik.Triggers;
using Ixrovik.Triggers.Implementations;
using Xunit;

namespace Ixrovik.Tests.Missing;

public class TriggerFilterTests
{
    /// <summary>
    /// These ids are fixed so that filter strings can embed the same project and item the event
    /// carries.
    /// </summary>
    private static readonly Guid Project = Guid.Parse("5f0c6f1e-1111-4a2b-9c3d-000000000001");
    private static readonly Guid Item = Guid.Parse("5f0c6f1e-2222-4a2b-9c3d-000000000002");

    [Fact]
    public void Task_modified_matches_project_and_status()
    {
        var trigger = new TaskModifiedTrigger();
        var data = new TriggerEventData { TriggerName = "task-modified", ProjectId = Project, TaskId = Guid.NewGuid(), TaskStatus = "Done" };

        // The doubled braces in the interpolated string produce literal JSON braces. The lowercase
        // "done" still matches the event's "Done".
        Assert.True(trigger.MatchesFilter($"{{\"projectId\":\"{Project}\",\"taskStatus\":\"done\"}}", data));
        Assert.False(trigger.MatchesFilter($"{{\"projectId\":\"{Guid.NewGuid()}\"}}", data));
        // This filter names no project, so it fails on the status alone.
        Assert.False(trigger.MatchesFilter("{\"taskStatus\":\"Open\"}", data));
        // Filter text that cannot be parsed gives false rather than an exception.
        Assert.False(trigger.MatchesFilter("{not json", data));
        Assert.Contains("'Done'", trigger.BuildPrompt(data));
    }

    [Fact]
    public void Review_completed_matches_outcome_and_a_reviewed_store()
    {
        var trigger = new ReviewCompletedTrigger();
        var data = new TriggerEventData
        {
            ReviewId = Guid.NewGuid(),
            ReviewOutcome = "Approved",
            Items = new List<ReviewTriggerItemCoordinate> { new() { Store = "master", ItemId = Item, ItemPath = "/content/home" } },
        };
        data.Metadata["unresolvedMembershipCount"] = "0";

        // The store filter is met because one of the event's review items sits in "master".
        Assert.True(trigger.MatchesFilter("{\"reviewOutcome\":\"approved\",\"store\":\"master\"}", data));
        Assert.False(trigger.MatchesFilter("{\"reviewOutcome\":\"Rejected\"}", data));
        // "web" is the store of no reviewed item, so this filter fails.
        Assert.False(trigger.MatchesFilter("{\"store\":\"web\"}", data));
        Assert.Contains("/content/home", trigger.BuildPrompt(data));
    }

    [Fact]
    public void Item_modified_matches_path_patterns_and_store_wide_changes()
    {
        var trigger = new ItemModifiedTrigger();
        var item = new TriggerEventData { Store = "master", ItemId = Item, ItemPath = "/content/home/news", Language = "en" };
        var storeWide = new TriggerEventData { Store = "master" };
        // The metadata string "true" marks the event as store-wide; the event carries no item path
        // and no language.
        storeWide.Metadata["storeWide"] = "true";

        Assert.True(trigger.MatchesFilter("{\"store\":\"master\",\"itemPath\":\"/content/home/*\"}", item));
        Assert.False(trigger.MatchesFilter("{\"itemPath\":\"/content/about/*\"}", item));
        Assert.False(trigger.MatchesFilter("{\"language\":\"de\"}", item));
        Assert.True(ItemModifiedTrigger.IsStoreWide(storeWide));
        Assert.True(trigger.MatchesFilter("{\"store\":\"master\",\"itemPath\":\"/content/about/*\"}", storeWide));
        // Even a store-wide change must match the store.
        Assert.False(trigger.MatchesFilter("{\"store\":\"web\"}", storeWide));
    }
}
