using System.Collections.Generic;
using System.Linq;
using Ixrovik.Models;
using Ixrovik;
using Ixrovik.Users;

namespace Ixrovik.Agents
{
    /// <summary>
    /// Reacts to an account that is being ended, whether it is disabled or
    /// deleted: stops the run of every agent owned by that person and of every
    /// agent running as that person, and holds the queued prompts of the agents
    /// the person owns, so agents do not keep answering under an account that is
    /// ended.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The end itself does not wait for this hook: the stop runs on its own task and
    /// the end is done when the ending code has asked it and returned. The stop goes
    /// through the execution service, and the lookup through the agent repository.
    /// </para>
    /// <para>
    /// The lookup and the stop are retried and the outcome is logged however they go
    /// (info when run or not running, warning when a retry is due, error only when all
    /// the retries failed). The queued-prompts hold is a precaution on top of the
    /// stop; a failure of it is logged and the stop is not replaced by it.
    /// </para>
    /// </remarks>
    internal sealed class AgentRunsOfEndedAccount : IAccountEndParticipant
    {
        /// <summary>The source the stops are requested under.</summary>
        internal const string Source = "AgentRunsOfEndedAccount";

        /// <summary>The opening of the summary written to the trace log.</summary>
        internal const string PassDone = "Agent runs of the ended account";

        /// <summary>
        /// The dependencies are checked in the constructor, so a hook that is missing one fails
        /// when it is built, not later on the background task where only the log would see it.
        /// </summary>
        private readonly IAgentRepository _repository;
        private readonly IAgentExecutionService _execution;
        private readonly ITraceLog _traceLog;
        private readonly IReadOnlyList<System.TimeSpan> _retryDelays;

        public AgentRunsOfEndedAccount(IAgentRepository repository, IAgentExecutionService execution, ITraceLog traceLog)
            : this(repository, execution, traceLog, null)
        {
        }

        /// <summary>
        /// A list with no delays gives one attempt and no retry. With n delays, the lookup and each
        /// stop get up to n + 1 attempts. The four-argument form is internal, so public callers
        /// always get the default waits.
        /// </summary>
        internal AgentRunsOfEndedAccount(IAgentRepository repository, IAgentExecutionService execution, ITraceLog traceLog, IReadOnlyList<System.TimeSpan> retryDelays)
        {
            _repository = repository ?? throw new System.ArgumentNullException(nameof(repository));
            _execution = execution ?? throw new System.ArgumentNullException(nameof(execution));
            _traceLog = traceLog ?? throw new System.ArgumentNullException(nameof(traceLog));
            // A null list falls back to the default waits: 2 s, 10 s and 1 min, so there are at
            // most four attempts, spaced over about 72 s.
            _retryDelays = retryDelays ?? DefaultRetryDelays;
        }

        /// <summary>
        /// A null user name gives an empty slot, so the reason reads with two spaces there.
        /// Example: ReasonFor(" ann ", true) gives "the agent's owner ann was deleted".
        /// </summary>
        internal static string ReasonFor(string userName, bool deleted, bool owner = true)
        {
            return $"{(owner ? "the agent's owner" : "the account the run acts as")} {userName?.Trim()} {(deleted ? "was deleted" : "was disabled")}";
        }

        /// <summary>
        /// Returns at once: the stops are not what the end waits for. What the
        /// lookup and the stops do is written to the trace log.
        /// </summary>
        public System.Threading.Tasks.Task AccountEndedAsync(string subjectId, string userName, bool deleted)
        {
            // Cut off from the request, as any background task must be, and
            // deliberately not awaited: the stops finish on their own - or not - and
            // the person ending the account does not wait for them.
            if (System.Threading.ExecutionContext.IsFlowSuppressed())
            {
                // Flow is already suppressed here. Calling SuppressFlow again would throw, so the
                // task is started as it is.
                System.Threading.Tasks.Task.Run(() => EndAsync(subjectId, userName, deleted));
            }
            else
            {
                // SuppressFlow keeps the request's ambient state off the background task. The
                // using has to close on this thread, before the method returns.
                using (System.Threading.ExecutionContext.SuppressFlow())
                {
                    System.Threading.Tasks.Task.Run(() => EndAsync(subjectId, userName, deleted));
                }
            }

            // The caller always gets a completed task, even while the stops are still running or
            // retrying.
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Nothing thrown here reaches the caller. Every failure ends up as a log entry or is
        /// swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task EndAsync(string subjectId, string userName, bool deleted)
        {
            string reason = ReasonFor(userName, deleted, owner: true);
            try
            {
                // A null list means the lookup gave up, and the error is already logged. An empty
                // list is still summarised as 0 of 0.
                List<(System.Guid AgentId, bool Owned)> runs = await ListAsync(subjectId, userName, reason).ConfigureAwait(false);
                if (runs is null)
                {
                    return; // Could not be listed; the error is what is on the log.
                }

                // The queued prompts are held first so an admission that races the
                // stop still refuses rather than queueing; the stop itself is what
                // stops what is running.
                foreach ((System.Guid agentId, bool owned) in runs.Where(run => run.Owned))
                {
                    // The holds run one at a time and only for owned agents. HoldPromptsAsync
                    // never throws, so a failed hold does not block the stops that follow.
                    await HoldPromptsAsync(agentId, userName, reason).ConfigureAwait(false);
                }

                // Every stop is called together; a failure of one stops nothing else.
                StopOutcome[] outcomes = await System.Threading.Tasks.Task.WhenAll(runs.Select(
                        run => StopAsync(run.AgentId, run.Owned, userName,
                            run.Owned ? reason : ReasonFor(userName, deleted, owner: false)))).ConfigureAwait(false);
                // Outcomes are counted by kind. NotRunning is worked out as the remainder, so the
                // three counts always add up to runs.Count.
                int stopped = outcomes.Count(outcome => outcome == StopOutcome.Stopped);
                int failed = outcomes.Count(outcome => outcome == StopOutcome.Failed);
                _traceLog.Info<AgentRunsOfEndedAccount>($"{PassDone} {userName?.Trim()} ({reason}): {stopped} of {runs.Count} stopped, " +
                               $"{runs.Count - stopped - failed} not running, {failed} could not be stopped.");
            }
            catch (System.Exception ex)
            {
                // The stop task cannot fail, so what is here is a broken log or
                // repository: the end itself is done and the caller is not affected.
                try
                {
                    // Only userName goes into this message, so the log never sees a name that was
                    // trimmed by a string that failed to build.
                    _traceLog.Error<AgentRunsOfEndedAccount>($"Ending the agent runs of {userName} failed ({reason}).", ex);
                }
                catch (System.Exception)
                {
                    // The log itself failed; there is nowhere left to say this.
                }
            }
        }

        private async System.Threading.Tasks.Task<List<(System.Guid AgentId, bool Owned)>> ListAsync(
            string subjectId, string userName, string reason)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    // A null result from the repository counts as no runs, not as a failure, so it
                    // is not retried.
                    return await _repository.GetAgentRunsOfAccountAsync(subjectId, userName).ConfigureAwait(false)
                           ?? new List<(System.Guid, bool)>();
                }
                catch (System.Exception ex)
                {
                    // Here attempt counts the retries already used. When it reaches the number of
                    // delays, this was the last attempt, and the message reports attempt + 1
                    // attempts.
                    if (attempt >= _retryDelays.Count)
                    {
                        _traceLog.Error<AgentRunsOfEndedAccount>($"The agent runs of {userName} could not be listed to stop them ({reason}) " +
                                        $"after {attempt + 1} attempts; given up: {ex.Message}. {WhatAFailedStopLeaves(userName, owned: true)}");

                        // Null is the signal EndAsync uses to tell a failed lookup from an account
                        // with no runs.
                        return null;
                    }

                    System.TimeSpan delay = _retryDelays[attempt];
                    _traceLog.Warn<AgentRunsOfEndedAccount>($"The agent runs of {userName} could not be listed to stop them ({reason}) on " +
                                   $"attempt {attempt + 1}: {ex.Message}; " +
                                   $"tried again in {delay.TotalSeconds:0} s.");
                    // The wait happens inside the catch and before the increment, so attempt still
                    // indexes the delay just used.
                    await System.Threading.Tasks.Task.Delay(delay).ConfigureAwait(false);
                }

                attempt++;
            }
        }

        private async System.Threading.Tasks.Task HoldPromptsAsync(System.Guid agentId, string userName, string reason)
        {
            try
            {
                // A failure here is only a warning. Admission also refuses the start of these
                // prompts, so the hold is not the only guard.
                await _repository.HoldPendingPromptsAsync(agentId).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                _traceLog.Warn<AgentRunsOfEndedAccount>($"The queued prompts of agent {agentId} of {userName} could not be held ({reason}): {ex.Message}. Their start is " +
                               "refused at admission.");
            }
        }

        private async System.Threading.Tasks.Task<StopOutcome> StopAsync(
            System.Guid agentId, bool owned, string userName, string reason)
        {
            int attempt = 0;
            while (true)
            {
                try
                {
                    Ixrovik.Models.StopAgentResponse response = await _execution.StopAgentAsync(new Ixrovik.Models.StopAgentRequest
                    {
                        AgentId = agentId,
                        Reason = reason,
                        Source = Source
                    }).ConfigureAwait(false);

                    // Unsettled is turned into an exception so that it goes through the same retry
                    // and give-up path as a thrown failure.
                    if (response?.Unsettled == true)
                    {
                        // A stop that could not tell whether the run ended is retried.
                        throw new System.InvalidOperationException(response.Message ?? "The stop could not tell whether the run ended.");
                    }

                    // A success is only logged on its own after one or more retries. A first-try
                    // answer shows up only in the summary count.
                    if (attempt > 0)
                    {
                        _traceLog.Info<AgentRunsOfEndedAccount>($"Agent {agentId} of {userName} answered the stop on attempt {attempt + 1} ({reason}): {(response?.Success == true ? "stopped" : response?.Message ?? "nothing to stop")}.");
                    }

                    // A null response, or one without Success, counts as not running, not as
                    // failed.
                    return response?.Success == true ? StopOutcome.Stopped : StopOutcome.NotRunning;
                }
                catch (System.Exception ex)
                {
                    if (attempt >= _retryDelays.Count)
                    {
                        _traceLog.Error<AgentRunsOfEndedAccount>($"Agent {agentId} of {userName} could not be stopped on its node " +
                                        $"({reason}) after {attempt + 1} attempts; given up: {ex.Message}. {WhatAFailedStopLeaves(userName, owned)}");

                        // The outcome is returned rather than thrown, so Task.WhenAll in EndAsync
                        // never faults because of a stop.
                        return StopOutcome.Failed;
                    }

                    System.TimeSpan delay = _retryDelays[attempt];
                    _traceLog.Warn<AgentRunsOfEndedAccount>($"Agent {agentId} of {userName} could not be stopped on its node ({reason}) " +
                                   $"on attempt {attempt + 1}: {ex.Message}; " +
                                   $"tried again in {delay.TotalSeconds:0} s.");
                    await System.Threading.Tasks.Task.Delay(delay).ConfigureAwait(false);
                }

                attempt++;
            }
        }

        private static string WhatAFailedStopLeaves(string userName, bool owned)
        {
            // Owned chooses the tail of the message. For a run that acts as the account, the
            // owner's own later starts stay allowed.
            return "A run still going on its node continues until its turn ends, acting as no one: from " +
                   $"the end on, {userName?.Trim()} has no roles, is not signed in and reaches none of its " +
                   "linked CMS accounts. " +
                   (owned
                       ? "The agent's next start, resume or restart is refused at admission (its owner is no owner any more)."
                       : "Every later start, resume or restart that would act as this " +
                         "account is refused at admission; the agent's owner may still start it as themselves.");
        }

        /// <summary>
        /// The waits before the second, the third and the fourth attempt at the
        /// lookup or the stop: two seconds, ten, a minute.
        /// </summary>
        internal static readonly IReadOnlyList<System.TimeSpan> DefaultRetryDelays =
            new[] { System.TimeSpan.FromSeconds(2), System.TimeSpan.FromSeconds(10), System.TimeSpan.FromMinutes(1) };

        /// <summary>
        /// Only Stopped and Failed are counted directly. NotRunning is derived from the total.
        /// </summary>
        private enum StopOutcome
        {
            Stopped = 0,
            NotRunning = 1,
            Failed = 2
        }
    }
}
