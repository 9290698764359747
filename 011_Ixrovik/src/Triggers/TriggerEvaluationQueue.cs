using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Ixrovik.Extensions.Changes;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// The waiting-room in front of trigger evaluation on this node.
    /// <para>
    /// Evaluating a trigger calls the <see cref="IAgentTriggerService"/>, which may start an
    /// agent run that outlives the save that raised the event. So the caller that offers an
    /// event returns the moment it is accepted; up to four evaluations run at a time and the
    /// rest wait here in order, up to the queue's capacity.
    /// </para>
    /// <para>
    /// An evaluation that fails is tried again after each of the retry delays in turn, and
    /// given up (and logged) after the last one. <see cref="Stop"/> waits briefly for the
    /// evaluations in flight, then logs everything still waiting or waiting to be retried
    /// as <see cref="LostOnStop"/>.
    /// </para>
    /// </summary>
    internal sealed class TriggerEvaluationQueue
    {
        /// <summary>
        /// Four workers are started once, on the first accepted event, and each one reads from the
        /// shared channel; so at most four evaluations are in flight on this node at a time.
        /// </summary>
        internal const int Workers = 4;
        internal const int DefaultCapacity = 10000;
        internal const string DroppedFull = "dropped: the trigger evaluation queue of this node is full";
        internal const string LostOnStop = "not evaluated: the node stopped";

        /// <summary>
        /// Attempt n (counted from zero) waits for DefaultRetryDelays[n] before it runs again. With
        /// four delays there are five attempts in all, about 6 min 12 s apart from first to last,
        /// and then the evaluation is given up.
        /// </summary>
        internal static readonly IReadOnlyList<TimeSpan> DefaultRetryDelays = new[]
        {
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5)
        };

        internal static readonly TimeSpan StopDrain = TimeSpan.FromSeconds(5);

        private readonly IAgentTriggerService _triggers;
        private readonly IReadOnlyList<TimeSpan> _retryDelays;
        private readonly Func<ITraceLog> _log;
        private readonly int _capacity;
        private readonly Channel<Evaluation> _pending;
        /// <summary>
        /// Holds evaluations that are sleeping before a retry, keyed by de-duplication key, so that
        /// Stop can report them. A retry that Stop removes here is never written back into the
        /// channel.
        /// </summary>
        private readonly ConcurrentDictionary<string, Evaluation> _retrying =
            new ConcurrentDictionary<string, Evaluation>(StringComparer.Ordinal);
        private readonly List<Task> _workers = new List<Task>();
        private int _started;
        private int _stopped;

        internal TriggerEvaluationQueue(IAgentTriggerService triggers,
            IReadOnlyList<TimeSpan> retryDelays = null, ITraceLog log = null, int? capacity = null)
        {
            _triggers = triggers ?? throw new ArgumentNullException(nameof(triggers));
            _retryDelays = retryDelays ?? DefaultRetryDelays;
            // When no log is passed in, the resolver is asked on every use rather than once at
            // construction, so a log that is registered later is still found.
            _log = log != null ? () => log : () => TraceLogResolver.Resolve();
            _capacity = capacity ?? DefaultCapacity;
            if (_capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            // FullMode is Wait, but nothing here ever awaits WriteAsync; TryWrite on a full
            // channel simply returns false, and Write turns that into a logged drop instead of
            // blocking the caller.
            _pending = Channel.CreateBounded<Evaluation>(new BoundedChannelOptions(_capacity)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
        }

        /// <summary>
        /// Offers an event for trigger evaluation. Returns immediately, whatever the queue is
        /// doing: if the queue is full or stopped the event is logged and not offered, rather
        /// than blocking the caller that raised it.
        /// </summary>
        internal string Enqueue(string triggerName, TriggerEventData eventData)
        {
            // Each save gets a fresh key, so two saves are never merged with each other; only
            // callers that pass their own key can make QueueOnceAsync treat two events as one.
            return Enqueue(triggerName, eventData, "saved:" + Guid.NewGuid().ToString("N"));
        }

        internal string Enqueue(string triggerName, TriggerEventData eventData, string dedupeKey)
        {
            if (string.IsNullOrWhiteSpace(triggerName))
                throw new ArgumentException("A trigger is required.", nameof(triggerName));
            if (eventData == null)
                throw new ArgumentNullException(nameof(eventData));
            if (string.IsNullOrWhiteSpace(dedupeKey))
                throw new ArgumentException("A de-duplication key is required.", nameof(dedupeKey));

            var evaluation = new Evaluation(triggerName, eventData, dedupeKey, attempt: 0);
            // Once the queue has stopped, no workers are started. Write then fails, because the
            // writer is already completed, and logs the event as LostOnStop.
            if (Volatile.Read(ref _stopped) == 0)
                StartWorkers();

            Write(evaluation);
            return evaluation.DedupeKey;
        }

        /// <summary>
        /// Stops the queue: the workers finish what they are evaluating, everything still
        /// waiting becomes <see cref="LostOnStop"/>, and the queue is empty afterwards.
        /// </summary>
        internal void Stop(TimeSpan? drainFor = null)
        {
            // Only the first call does the work. A later or concurrent call returns at once
            // without waiting for the drain.
            if (Interlocked.Exchange(ref _stopped, 1) == 1)
                return;

            // The writer is completed first, so new events and due retries fail in Write instead
            // of slipping in after the backlog has been counted as lost.
            _pending.Writer.TryComplete();

            Task[] workers;
            lock (_workers)
                workers = _workers.ToArray();

            // Wait returns false on timeout, and that result is ignored. Workers still running
            // after the drain go on in the background, and the channel is emptied underneath them.
            try
            {
                // A trigger that opens an agent run outlives the event, so this waits only
                // briefly for workers already in flight.
                Task.WhenAll(workers).Wait(drainFor ?? StopDrain);
            }
            catch (AggregateException)
            {
                // A failing evaluation has already been logged by the worker that hit it,
                // and the node is stopping either way.
            }

            var lost = new List<Evaluation>();
            // Anything that a worker did not pick up within the drain time is taken out here, so
            // the channel is empty afterwards.
            while (_pending.Reader.TryRead(out var evaluation))
                lost.Add(evaluation);

            // Keys are copied first so the dictionary can be changed while it is walked. TryRemove
            // competes with RetryLaterAsync, and exactly one side takes each entry.
            foreach (var key in _retrying.Keys.ToList())
            {
                if (_retrying.TryRemove(key, out var evaluation))
                    lost.Add(evaluation);
            }

            if (lost.Count > 0)
                _log()?.Error<TriggerEvaluationQueue>(
                    $"{lost.Count} trigger evaluation(s) {LostOnStop}: " +
                    string.Join("; ", lost.Select(Describe))
                );
        }

        private void Write(Evaluation evaluation)
        {
            if (_pending.Writer.TryWrite(evaluation))
                return;

            // TryWrite fails both when the channel is full and when the writer is completed; the
            // stop flag tells the two apart for the log.
            var reason = Volatile.Read(ref _stopped) == 1 ? LostOnStop : DroppedFull + $" ({_capacity} waiting)";
            _log()?.Error<TriggerEvaluationQueue>($"The trigger evaluation {Describe(evaluation)} was {reason}.");
        }

        private void StartWorkers()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1)
                return;

            // SuppressFlow throws when flow is already suppressed, so that case starts the workers
            // directly.
            if (ExecutionContext.IsFlowSuppressed())
            {
                RunWorkers();
                return;
            }

            // The workers are long-lived. Suppressing flow keeps them from capturing the ambient
            // ExecutionContext (AsyncLocals, culture) of whichever caller happened to enqueue
            // first.
            using var flow = ExecutionContext.SuppressFlow();
            RunWorkers();
        }

        private void RunWorkers()
        {
            lock (_workers)
            {
                for (var i = 0; i < Workers; i++)
                    _workers.Add(Task.Run(WorkAsync));
            }
        }

        private async Task WorkAsync()
        {
            while (true)
            {
                // The loop drains everything that is readable before it waits. WaitToReadAsync
                // returns false only once the writer is completed and the channel is empty, which
                // ends the worker.
                while (_pending.Reader.TryRead(out var evaluation))
                {
                    try
                    {
                        await EvaluateAsync(evaluation).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // Evaluate logs its own failures and retries only what failed to
                        // evaluate. Anything else — the queue stopping, a trace sink
                        // failing — must not bring the worker down with it.
                    }
                }

                if (!await _pending.Reader.WaitToReadAsync().ConfigureAwait(false))
                    return;
            }
        }

        private async Task EvaluateAsync(Evaluation evaluation)
        {
            string failure;
            try
            {
                var results = await _triggers
                    .QueueOnceAsync(evaluation.TriggerName, evaluation.Data, evaluation.DedupeKey)
                    .ConfigureAwait(false);
                // A null result, or null entries in it, count as success. Only targets marked
                // Failed make the attempt fail; their details are joined into one message.
                var failures = (results ?? Array.Empty<OutsideTriggerTargetResult>())
                    .Where(result => result != null && result.Status == OutsideTriggerTargetStatus.Failed)
                    .Select(result => result.Target + ": " + result.Detail)
                    .ToList();
                failure = failures.Count == 0 ? null : string.Join("; ", failures);
            }
            catch (Exception error)
            {
                failure = error.GetType().Name + ": " + error.Message;
            }

            if (failure == null)
                return;

            var description =
                $"The '{evaluation.TriggerName}' trigger of a save ({evaluation.DedupeKey}) failed on attempt " +
                $"{evaluation.Attempt + 1}: {failure}";

            // Attempt counts from zero, so with four delays attempts 0 to 3 are retried and
            // attempt 4 is the last one.
            if (evaluation.Attempt >= _retryDelays.Count)
            {
                _log()?.Error<TriggerEvaluationQueue>(description + "; given up.");
                return;
            }

            var delay = _retryDelays[evaluation.Attempt];
            _log()?.Warn<TriggerEvaluationQueue>(description + $"; tried again in {delay.TotalSeconds:0} s.");

            var retry = evaluation.Next();
            // Registering the retry before it is started lets Stop find it. A second failure with
            // the same key would overwrite the first entry in the dictionary.
            _retrying[retry.DedupeKey] = retry;
            // Fire-and-forget: the worker goes back to the channel straight away instead of
            // sleeping through the delay.
            _ = RetryLaterAsync(retry, delay);
        }

        private async Task RetryLaterAsync(Evaluation evaluation, TimeSpan delay)
        {
            await Task.Delay(delay).ConfigureAwait(false);
            // When Stop already took the entry, the evaluation is not written again.
            if (_retrying.TryRemove(evaluation.DedupeKey, out _))
                Write(evaluation);
            // Otherwise the node stopped while it was waiting, and the cut-off already
            // logged it as LostOnStop.
        }

        private static string Describe(Evaluation evaluation)
        {
            return $"'{evaluation.TriggerName}' {evaluation.DedupeKey} " +
                   $"(store {evaluation.Data.Store}, item {evaluation.Data.ItemId}, attempt {evaluation.Attempt + 1})";
        }

        private sealed class Evaluation
        {
            public Evaluation(string triggerName, TriggerEventData data, string dedupeKey, int attempt)
            {
                TriggerName = triggerName;
                Data = data;
                DedupeKey = dedupeKey;
                Attempt = attempt;
            }

            public string TriggerName { get; }
            public TriggerEventData Data { get; }
            public string DedupeKey { get; }
            public int Attempt { get; }

            /// <summary>
            /// Evaluations are immutable; a retry is a copy with the attempt raised by one and the
            /// same key, so QueueOnceAsync sees the same de-duplication key on every attempt.
            /// </summary>
            public Evaluation Next()
            {
                return new Evaluation(TriggerName, Data, DedupeKey, Attempt + 1);
            }
        }
    }
}
