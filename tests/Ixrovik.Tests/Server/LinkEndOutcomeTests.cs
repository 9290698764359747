/*
 * Checks that combining two link-end outcomes returns the weaker one as the same instance, that
 * failed and not-sent outcomes are not final while kept-for-another-link is final, and that
 * not-sent is spelled "not-sent".
 */
using Ixrovik.Server.Security;
using Xunit;

namespace Ixrovik.Tests.Server;

public sealed class LinkEndOutcomeTests
{
	[Fact]
	public void TheWeakestAnswerWinsAndOnlyUnfinishedEndsAreRetried()
	{
		var failed = LinkEndOutcome.Failed("timeout");
		var notSent = LinkEndOutcome.NotSent("no mount");

		Assert.Same(failed, LinkEndOutcome.Weakest(LinkEndOutcome.EndedAtCms, failed));
		Assert.Same(failed, LinkEndOutcome.Weakest(notSent, failed));
		Assert.Same(notSent, LinkEndOutcome.Weakest(notSent, LinkEndOutcome.NothingAtCms));
		Assert.Same(LinkEndOutcome.EndedAtCms, LinkEndOutcome.Weakest(LinkEndOutcome.EndedAtCms, LinkEndOutcome.AlreadyEnded));
		Assert.False(failed.IsFinal);
		Assert.False(notSent.IsFinal);
		Assert.True(LinkEndOutcome.KeptForAnotherLink.IsFinal);
		Assert.Equal("not-sent", notSent.Spelling);
	}
}
