using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// A per-attempt record of what happened while the registry was retrying one agent.
    /// Acting on the outcome (logging, recording admission state) stays with the caller.
    /// </summary>
    public sealed class DeferredRecoveryAttempt
    {
        public DeferredRecoveryAttempt(Guid agentId, DeferredRecoveryRetryResult result, Exception error = null)
        {
            AgentId = agentId;
            Result = result;
            Error = error;
        }

        public Guid AgentId { get; }
        public DeferredRecoveryRetryResult Result { get; }
        public Exception Error { get; }
    }

    /// <summary>
    /// Bookkeeping for agents whose startup recovery has been deferred rather than failed:
    /// a retry is due once per interval per agent.
    /// </summary>
    public sealed class DeferredAgentRecoveries
    {
        /// <summary>
        /// These reason strings are compared ordinally and case-sensitively against the recover
        /// response.
        /// </summary>
        public const string ExecutionLeaseHeldReason = "execution-lease-held";
        public const string RecoveryNotNeededReason = "recovery-not-needed";

        private readonly ConcurrentDictionary<Guid, DateTime> _nextAttemptUtc = new ConcurrentDictionary<Guid, DateTime>();

        public DeferredAgentRecoveries(TimeSpan retryInterval)
        {
            // A zero or negative interval would make every deferred agent due on every call.
            if (retryInterval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(retryInterval));

            RetryInterval = retryInterval;
        }

        public TimeSpan RetryInterval { get; }

        /// <summary>True when no deferred agent is being retried, so callers can skip the attempt itself.</summary>
        public bool IsEmpty => _nextAttemptUtc.IsEmpty;

        public int Count => _nextAttemptUtc.Count;

        /// <summary>
        /// Maps the recover response's reason and acceptance onto an outcome.
        /// </summary>
        public static AgentRecoveryOutcome ClassifyRunResponse(string reason, bool accepted)
        {
            // The reason is checked before acceptance, so a held lease or not-needed reason wins
            // even when accepted is true.
            if (string.Equals(reason, ExecutionLeaseHeldReason, StringComparison.Ordinal))
                return AgentRecoveryOutcome.Deferred;

            if (string.Equals(reason, RecoveryNotNeededReason, StringComparison.Ordinal))
                return AgentRecoveryOutcome.NotNeeded;

            if (!accepted)
                return AgentRecoveryOutcome.Failed;

            return AgentRecoveryOutcome.Recovered;
        }

        public static bool IsAssignedToThisInstance(string agentInstanceId, string currentInstanceId)
        {
            // With no current instance id every agent counts as assigned here; ids are otherwise
            // compared trimmed and case-insensitively.
            if (string.IsNullOrWhiteSpace(currentInstanceId))
                return true;

            return string.Equals(agentInstanceId?.Trim(), currentInstanceId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public void Defer(Guid agentId, DateTime nowUtc)
        {
            // The empty Guid is never tracked.
            if (agentId == Guid.Empty)
                return;

            // Re-deferring an agent replaces its due time rather than adding a second entry.
            _nextAttemptUtc[agentId] = nowUtc + RetryInterval;
        }

        /// <summary>
        /// Atomically claims every agent whose retry is due, sliding each to the next interval.
        /// Claiming up front stops concurrent callers retrying the same agent; the caller decides
        /// what to do with the claimed ids (resume, leave deferred, or forget).
        /// </summary>
        public IReadOnlyList<Guid> TakeDue(DateTime nowUtc)
        {
            var due = new List<Guid>();

            foreach (var entry in _nextAttemptUtc.ToArray())
            {
                // An entry due exactly at nowUtc counts as due.
                if (entry.Value > nowUtc)
                    continue;

                // TryUpdate succeeds only if the time is still the one read, so of two concurrent
                // callers only one claims each agent.
                if (_nextAttemptUtc.TryUpdate(entry.Key, nowUtc + RetryInterval, entry.Value))
                    due.Add(entry.Key);
            }

            return due;
        }

        /// <summary>
        /// Retries every due agent through a host supplied by the caller and reports each
        /// attempt as data. Holding/executing and persistence stay behind the host; the
        /// slide-before-attempt behavior of <see cref="TakeDue"/> is preserved.
        /// </summary>
        public async Task<IReadOnlyList<DeferredRecoveryAttempt>> RetryDueAsync<TAgent>(DateTime nowUtc, IDeferredRecoveryHost<TAgent> host)
            where TAgent : class
        {
            if (host == null)
                throw new ArgumentNullException(nameof(host));

            var attempts = new List<DeferredRecoveryAttempt>();
            // Returns before TakeDue when nothing is deferred.
            if (IsEmpty)
                return attempts;

            foreach (var agentId in TakeDue(nowUtc))
            {
                DeferredRecoveryRetryResult result;
                try
                {
                    // Agents are retried one after another, not in parallel.
                    result = await AttemptAsync(agentId, host);
                }
                catch (Exception ex)
                {
                    // A thrown attempt leaves the agent deferred; TakeDue has already moved it to
                    // the next interval.
                    attempts.Add(new DeferredRecoveryAttempt(agentId, DeferredRecoveryRetryResult.Error, ex));
                    continue;
                }

                if (result == DeferredRecoveryRetryResult.LeaseStillHeld || result == DeferredRecoveryRetryResult.Deferred)
                {
                    // Still recoverable, or waiting on the lease: retry on a later interval.
                }
                else
                {
                    // Every other result, including failure and already executing here, stops
                    // further retries for the agent.
                    Remove(agentId);
                }

                attempts.Add(new DeferredRecoveryAttempt(agentId, result));
            }

            return attempts;
        }

        private static async Task<DeferredRecoveryRetryResult> AttemptAsync<TAgent>(Guid agentId, IDeferredRecoveryHost<TAgent> host)
            where TAgent : class
        {
            // An agent already running here is not loaded or recovered again.
            if (host.IsExecutingHere(agentId))
                return DeferredRecoveryRetryResult.AlreadyExecutingHere;

            var agent = await host.LoadIfStillRecoverableAsync(agentId);
            if (agent == null)
                return DeferredRecoveryRetryResult.NoLongerNeeded;

            // The lease is checked only after the agent is known to still need recovery.
            if (!await host.IsLeaseFreeAsync(agentId))
                return DeferredRecoveryRetryResult.LeaseStillHeld;

            var outcome = await host.RecoverAsync(agent);
            switch (outcome)
            {
                case AgentRecoveryOutcome.Recovered:
                    return DeferredRecoveryRetryResult.Recovered;
                case AgentRecoveryOutcome.Deferred:
                    return DeferredRecoveryRetryResult.Deferred;
                case AgentRecoveryOutcome.NotNeeded:
                    return DeferredRecoveryRetryResult.NoLongerNeeded;
                // Failed and any other outcome value map to Failed, which the caller removes from
                // retrying.
                default:
                    return DeferredRecoveryRetryResult.Failed;
            }
        }

        public bool Remove(Guid agentId)
        {
            return _nextAttemptUtc.TryRemove(agentId, out _);
        }

        public void Clear()
        {
            _nextAttemptUtc.Clear();
        }
    }
}
