/*
 * Tests for SlidingWindowPacer, which limits turns per key. A turn past the rate waits until the
 * window slides, while a different key has its own budget. When a shared space is named, every key
 * in that space draws on one budget. Cancelling ends a wait with OperationCanceledException. The
 * Unlimited instance completes each turn at once.
 */
using System.Diagnostics;
using Ixrovik.Integrations.Kit;
using Xunit;

namespace Ixrovik.Tests.Kit;

public class SlidingWindowPacerTests
{
    [Fact]
    public async Task TurnPastTheRateWaitsForTheWindowToSlide()
    {
        // With a rate of 2, the first two turns complete at once and the third must wait.
        var pacer = new SlidingWindowPacer(2);
        var clock = Stopwatch.StartNew();
        await pacer.WaitTurnAsync("key", CancellationToken.None);
        await pacer.WaitTurnAsync("key", CancellationToken.None);

        var third = pacer.WaitTurnAsync("key", CancellationToken.None);
        // Another lane has its own budget.
        await pacer.WaitTurnAsync("other", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1));

        Assert.False(third.IsCompleted);
        await third.WaitAsync(TimeSpan.FromSeconds(5));
        // The third turn completes only after the window has slid, and the test takes 900 ms as
        // the lower bound on elapsed time.
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(900));
    }

    [Fact]
    public async Task SharedSpaceHoldsEveryKeyThatNamesIt()
    {
        // With a rate of 1, the turn for "a" uses up "space", so "b" waits even though its own key
        // is fresh, while "c" in another space goes ahead.
        var pacer = new SlidingWindowPacer(1);
        await pacer.WaitTurnAsync("a", "space", CancellationToken.None);

        var sameSpace = pacer.WaitTurnAsync("b", "space", CancellationToken.None);
        await pacer.WaitTurnAsync("c", "elsewhere", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1));

        Assert.False(sameSpace.IsCompleted);
        await sameSpace.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task WaitEndsWhenCancelledAndUnlimitedNeverWaits()
    {
        var pacer = new SlidingWindowPacer(1);
        await pacer.WaitTurnAsync("key", CancellationToken.None);
        // The second turn for "key" would wait, so the 100 ms cancellation ends it.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pacer.WaitTurnAsync("key", cancel.Token));
        // Unlimited returns a task that has already completed, so no turn ever waits.
        Assert.True(SlidingWindowPacer.Unlimited.WaitTurnAsync("key", CancellationToken.None).IsCompletedSuccessfully);
    }
}
