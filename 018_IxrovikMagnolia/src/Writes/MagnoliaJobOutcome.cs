using System;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// How a write that began a job ended.
/// </summary>
internal abstract record MagnoliaJobOutcome(Guid MutationId)
{
	/// <summary>The job ended. <paramref name="JobId"/> is the job's id and <paramref name="Job"/> is the job as it was read. <paramref name="Recovered"/> is set where the job was recovered.</summary>
	public sealed record Ended(Guid MutationId, string JobId, JobAnswer Job, bool Recovered) : MagnoliaJobOutcome(MutationId);

	/// <summary>The job was refused, with the <paramref name="Refusal"/> that was raised.</summary>
	public sealed record Refused(Guid MutationId, ConnectorRefusedException Refusal) : MagnoliaJobOutcome(MutationId);

	/// <summary>
	/// The job was not started. <paramref name="Reason"/> says why.
	/// </summary>
	public sealed record NotStarted(Guid MutationId, string Reason) : MagnoliaJobOutcome(MutationId);

	/// <summary>It is not known how the job ended. <paramref name="JobId"/> is the job's id and <paramref name="Reason"/> says why.</summary>
	public sealed record Unknown(Guid MutationId, string JobId, string Reason) : MagnoliaJobOutcome(MutationId);
}
