/*
 * Tests HistoryOwnStep.Keep and Merge on an EditOperation row's own steps, and
 * HistoryWriteFence.Of and RestorationFor, all against one fixed coordinate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrovik.Content;
using Ixrovik.Operations;
using Xunit;

namespace Ixrovik.Tests.Operations;

/// <summary>
/// The rules history rows keep: own steps merged without repeats and capped, fences only for real moves.
/// </summary>
public class HistoryRowRulesTests
{
    private static readonly ContentEditCoordinate Coordinate =
        new ContentEditCoordinate(new ContentItemAddress("master", new Guid("0f8fad5b-d9cb-469f-a165-70867728950e")), "en", 1);

    /// <summary>
    /// Step n moves the revision from "r" plus n to "r" plus n+1 in store master, so different n
    /// give distinct steps.
    /// </summary>
    private static HistoryOwnStep Step(int n, string locale = "en") => new HistoryOwnStep
    {
        StoreId = "master", ItemId = Guid.Empty, Locale = locale, Before = "r" + n, After = "r" + (n + 1)
    };

    [Fact]
    public void KeepingTheSameStepTwiceRecordsItOnce()
    {
        var row = new EditOperation();
        HistoryOwnStep.Keep(row, Step(1));
        // This step differs from the first only by the case of its locale, and Keep treats it as
        // the same step.
        HistoryOwnStep.Keep(row, Step(1, "EN"));
        Assert.Single(row.OwnSteps);
    }

    [Fact]
    public void MergeDropsTheOldestPastTheCapAndGivesNullWhenEmpty()
    {
        // 30 kept steps plus 5 added give 35. merged[0].Before is "r3", so the three oldest were
        // dropped and the newest 32 kept, which is PerRow.
        var kept = Enumerable.Range(0, 30).Select(n => Step(n)).ToList();
        var added = Enumerable.Range(30, 5).Select(n => Step(n)).ToList();
        var merged = HistoryOwnStep.Merge(kept, added);
        Assert.Equal(HistoryOwnStep.PerRow, merged.Count);
        Assert.Equal("r3", merged[0].Before);
        // Merging nothing into nothing gives null, not an empty list.
        Assert.Null(HistoryOwnStep.Merge(null, new List<HistoryOwnStep>()));
    }

    [Fact]
    public void FenceIsMadeOnlyForAMoveToAnotherRevision()
    {
        // No fence is made when the revision does not change or when the before revision is blank.
        Assert.Null(HistoryWriteFence.Of(Coordinate, "a", "a"));
        Assert.Null(HistoryWriteFence.Of(Coordinate, " ", "b"));
        var row = new EditOperation { WriteFence = HistoryWriteFence.Of(Coordinate, "a", "b") };
        // A fence from "a" to "b" restores "a" only while the current revision is "b". For any
        // other current revision, such as "c", no restoration is given.
        Assert.Equal("a", HistoryWriteFence.RestorationFor(row, Coordinate, "b"));
        Assert.Null(HistoryWriteFence.RestorationFor(row, Coordinate, "c"));
    }
}
