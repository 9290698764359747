using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Writes;

/// <summary>
/// Magnolia's activation jobs: a publish or unpublish is one write that starts a job on the
/// connector, whose state is then read until the job ends.
/// </summary>
internal sealed class MagnoliaPublishJobs
{
	/// <summary>How long a started job is followed before its end is reported unknown.</summary>
	internal static readonly TimeSpan Patience = TimeSpan.FromMinutes(2);

	/// <summary>The pause between two reads of a running job.</summary>
	internal static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

	private readonly ConnectorClient _client;
	private readonly MagnoliaWrites _writes;
	private readonly TimeProvider _time;

	public MagnoliaPublishJobs(ConnectorClient client, MagnoliaWrites writes, TimeProvider? time = null)
	{
		_client = client ?? throw new ArgumentNullException(nameof(client));
		_writes = writes ?? throw new ArgumentNullException(nameof(writes));
		_time = time ?? TimeProvider.System;
	}

	/// <summary>
	/// Sends the write that starts <paramref name="node"/>'s job, then follows the job the answer
	/// names until it ends, as <paramref name="subject"/>.
	/// </summary>
	public async Task<MagnoliaJobOutcome> RunAsync(NodeAddress node, string endpoint, object body, string? subject,
		CancellationToken cancellationToken)
	{
		var sent = await _writes.RunAsync(node, null, endpoint, body, subject, null, cancellationToken).ConfigureAwait(false);
		switch (sent)
		{
			case MutationSendResult<MutationAnswer>.Answered { Answer.JobId: { Length: > 0 } jobId } answered:
				return await FollowAsync(answered.MutationId, jobId, answered.Recovered, subject, cancellationToken).ConfigureAwait(false);
			case MutationSendResult<MutationAnswer>.Answered answered:
				return new MagnoliaJobOutcome.NotStarted(answered.MutationId, "Magnolia answered without starting a job.");
			case MutationSendResult<MutationAnswer>.Refused refused:
				return new MagnoliaJobOutcome.Refused(refused.MutationId, refused.Refusal);
			case MutationSendResult<MutationAnswer>.NotWritten notWritten:
				return new MagnoliaJobOutcome.NotStarted(notWritten.MutationId, notWritten.Reason);
			case MutationSendResult<MutationAnswer>.Committed committed:
				// Magnolia took the write but its answer, and with it the job's id, was lost.
				return new MagnoliaJobOutcome.Unknown(committed.MutationId, "", committed.Reason);
			default:
				return new MagnoliaJobOutcome.Unknown(sent.MutationId, "", sent is MutationSendResult<MutationAnswer>.Unknown unknown
					? unknown.Reason
					: "Magnolia's answer to the job's start is not known.");
		}
	}

	/// <summary>Reads the job until it ends, or until <see cref="Patience"/> runs out.</summary>
	private async Task<MagnoliaJobOutcome> FollowAsync(Guid mutationId, string jobId, bool recovered, string? subject,
		CancellationToken cancellationToken)
	{
		var deadline = _time.GetUtcNow() + Patience;
		while (true)
		{
			var job = await _client.GetAsync<JobAnswer>(ConnectorPaths.Job(jobId), subject, cancellationToken).ConfigureAwait(false);
			if (job is { Ended: true })
				return new MagnoliaJobOutcome.Ended(mutationId, jobId, job, recovered);

			if (_time.GetUtcNow() >= deadline)
				return new MagnoliaJobOutcome.Unknown(mutationId, jobId,
					$"Magnolia's job {jobId} was still {job?.State ?? "unread"} when Ixrovik stopped following it.");

			await Task.Delay(Interval, _time, cancellationToken).ConfigureAwait(false);
		}
	}
}
