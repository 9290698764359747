/*
 * Checks how AgentOrchestrator.SettleBackgroundRun turns a finished start or resume into the
 * execution's final status. It is given either the agent it returned or the exception it threw.
 * Every settled case gets a completion time; the parked ones keep none.
 */
using System;
using Ixrovik.Agents;
using Ixrovik.Models;
using Xunit;

namespace Ixrovik.Tests.Agents;

/// <summary>
/// How a background run (a start or a resume) leaves its in-memory execution once it has
/// returned or thrown: a settled run no longer reads as active, a parked one stays open.
/// </summary>
public class BackgroundRunSettlementTests
{
	/// <summary>
	/// A fresh execution in the Running state, as it is before any settlement.
	/// </summary>
	private static AgentExecution Running() => new AgentExecution { Status = AgentExecutionStatus.Running, StartedAt = DateTime.UtcNow };

	[Fact]
	public void ARunThatReturnsWithTheAgentDoneIsCompleted()
	{
		var execution = Running();

		AgentOrchestrator.SettleBackgroundRun(execution, new Agent { Status = AgentChatStatus.Idle }, null);

		Assert.Equal(AgentExecutionStatus.Completed, execution.Status);
		Assert.NotNull(execution.CompletedAt);
	}

	[Fact]
	public void ACancelledRunIsCancelledWithACompletionTimeSoCleanupCanRemoveIt()
	{
		var execution = Running();

		// Cancellation is settled with a completion time but no error text, unlike the failure
		// below.
		AgentOrchestrator.SettleBackgroundRun(execution, null, new OperationCanceledException());

		Assert.Equal(AgentExecutionStatus.Cancelled, execution.Status);
		Assert.NotNull(execution.CompletedAt);
		Assert.Null(execution.Error);
	}

	[Fact]
	public void AFailedRunCarriesTheFailure()
	{
		var execution = Running();

		AgentOrchestrator.SettleBackgroundRun(execution, null, new InvalidOperationException("model unreachable"));

		Assert.Equal(AgentExecutionStatus.Error, execution.Status);
		Assert.Equal("model unreachable", execution.Error);
		Assert.NotNull(execution.CompletedAt);
	}

	[Fact]
	public void ARunThatReturnsWithTheAgentInErrorTakesTheStoredMessage()
	{
		var execution = Running();

		// A run that returns normally with the agent in Error copies the agent's status message as
		// the execution's error.
		AgentOrchestrator.SettleBackgroundRun(execution, new Agent { Status = AgentChatStatus.Error, StatusMessage = "empty reply" }, null);

		Assert.Equal(AgentExecutionStatus.Error, execution.Status);
		Assert.Equal("empty reply", execution.Error);
	}

	/// <summary>
	/// Waiting for approval, waiting for input and reaching the cost limit all map to
	/// WaitingForApproval with no completion time, so the execution still reads as active.
	/// </summary>
	[Theory]
	[InlineData(AgentChatStatus.WaitingForApproval)]
	[InlineData(AgentChatStatus.WaitingForInput)]
	[InlineData(AgentChatStatus.CostLimitReached)]
	public void ARunParkedForTheUserStaysOpen(AgentChatStatus parked)
	{
		var execution = Running();

		AgentOrchestrator.SettleBackgroundRun(execution, new Agent { Status = parked }, null);

		Assert.Equal(AgentExecutionStatus.WaitingForApproval, execution.Status);
		Assert.Null(execution.CompletedAt);
	}
}
