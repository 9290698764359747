using System.Diagnostics;

namespace Ixrovik.Changes;

/// <summary>
///     A typed, in-process Content publication bus.
///     Subscribers are resolved per event runtime type; a subscription to a base type also sees derived events.
///     A publish made while the current thread is already dispatching is queued and delivered after the event in
///     progress instead of recursing, so an event a subscriber publishes lands after its source.
///     For each event, invalidation subscribers run first, then projection subscribers, then notification
///     subscribers, each in subscription order. Invalidation and notification handler failures are logged and
///     do not skip unrelated subscribers; projection handler failures propagate to the publisher. If a dispatch
///     fails, the events still queued on that thread are delivered anyway and their failures are logged.
/// </summary>
public sealed class ContentEventBus : IContentEventBus
{
    /// <summary>
    ///     The process-wide bus.
    /// </summary>
    public static ContentEventBus Instance { get; } = new();

    /// <summary>
    /// Dispatch walks phases in this array's order, so reordering it changes which subscribers see
    /// an event first.
    /// </summary>
    private static readonly ContentEventPhase[] Phases =
    [
        ContentEventPhase.Invalidation,
        ContentEventPhase.Projection,
        ContentEventPhase.Notification
    ];

    /// <summary>
    /// The exception text is appended on a new line only when one is given, so a message-only
    /// failure logs without a trailing separator.
    /// </summary>
    private static readonly Action<string, Exception?> DefaultLogSink = (message, exception) =>
        Trace.TraceError(exception == null ? message : message + Environment.NewLine + exception);

    /// <summary>
    ///     The shared failure log, read on every failure by buses created without their own log.
    /// </summary>
    public static Action<string, Exception?> LogSink { get; set; } = DefaultLogSink;

    private readonly object _sync = new();
    private readonly bool _useSharedLogSink;
    private readonly List<Subscription> _subscriptions = new();

    //incremented for each subscription; orders subscribers within a phase
    private long _nextSubscriptionId;

    /// <summary>
    /// Per-thread dispatch state: non-null only while this thread is inside a top-level Publish,
    /// which is what turns nested publishes into queued ones.
    /// </summary>
    [ThreadStatic] private static DispatchContext? _dispatchContext;

    /// <summary>
    ///     A bus that logs through the shared <see cref="LogSink" />. Reading the sink on every failure keeps
    ///     configuring it meaningful after the bus has already been constructed.
    /// </summary>
    public ContentEventBus()
    {
        _useSharedLogSink = true;
    }

    /// <summary>
    ///     A bus with its own failure log, bypassing the shared <see cref="LogSink" />.
    /// </summary>
    public ContentEventBus(Action<string, Exception?>? logSink)
    {
        // A null log here silences failures for this bus; it never falls back to the shared sink.
        _logSink = logSink;
    }

    private sealed class DispatchContext
    {
        public Queue<PendingEvent> Queue { get; } = new();
    }

    private readonly Action<string, Exception?>? _logSink;

    /// <summary>
    /// Resolved on each call, so the shared sink assigned after construction still applies to
    /// default-constructed buses.
    /// </summary>
    private void Log(string message, Exception? exception)
    {
        //a log that itself throws is swallowed only here, where there is nowhere left to report
        try
        {
            (_useSharedLogSink ? LogSink : _logSink)?.Invoke(message, exception);
        }
        catch
        {
        }
    }

    public IDisposable Subscribe<TEvent>(ContentEventPhase phase, Action<TEvent> handler)
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));
        // Rejects casted integers outside the enum, which Dispatch would otherwise never match to
        // any phase.
        if (!Enum.IsDefined(typeof(ContentEventPhase), phase))
            throw new ArgumentOutOfRangeException(nameof(phase));

        Subscription subscription;
        lock (_sync)
        {
            // The id is taken under the lock so ids stay unique and increasing, which is the
            // ordering Dispatch relies on.
            subscription = new Subscription(this, ++_nextSubscriptionId, typeof(TEvent), phase,
                value => handler((TEvent)value), DescribeHandler(handler));
            _subscriptions.Add(subscription);
        }

        return subscription;
    }

    //a handler is described by its declaring type and method for the log, which keeps a failure line
    //readable without reflecting the whole delegate
    private static string DescribeHandler(Delegate handler)
    {
        return (handler.Method.DeclaringType?.FullName ?? "<unknown>") + "." + handler.Method.Name;
    }

    public void Publish<TEvent>(TEvent contentEvent)
    {
        if ((object)contentEvent == null)
            throw new ArgumentNullException(nameof(contentEvent));

        // The context is thread-static but shared by all buses, so an event for another bus
        // published from a handler also queues behind the current one.
        var context = _dispatchContext;
        if (context != null)
        {
            context.Queue.Enqueue(new PendingEvent(this, contentEvent));
            return;
        }

        // The context is installed before the first event is enqueued, so any publish made by a
        // handler during dispatch joins this queue.
        var dispatchContext = new DispatchContext();
        _dispatchContext = dispatchContext;
        dispatchContext.Queue.Enqueue(new PendingEvent(this, contentEvent));
        try
        {
            DispatchQueuedEvents(dispatchContext);
        }
        finally
        {
            // On success the queue is already empty and this only clears the context; after a
            // failure it drains the rest, logging their errors, before the exception leaves
            // Publish.
            DiscardDispatchContext(dispatchContext);
        }
    }

    private static void DiscardDispatchContext(DispatchContext context)
    {
        try
        {
            while (context.Queue.Count > 0)
            {
                var pending = context.Queue.Dequeue();
                try
                {
                    pending.Bus.Dispatch(pending.Event);
                }
                catch (Exception handlerException)
                {
                    pending.Bus.Log(
                        "Content event bus: queued event " + pending.Event.GetType().FullName +
                        " failed while draining after an earlier dispatch failure.", handlerException);
                }
            }
        }
        finally
        {
            // Cleared even if a log call escapes, so a later Publish on this thread starts a fresh
            // dispatch instead of queueing forever.
            _dispatchContext = null;
        }
    }

    /// <summary>
    /// Drains in FIFO order; events enqueued by handlers are picked up by the same loop. A
    /// projection failure stops this loop and leaves the rest to DiscardDispatchContext.
    /// </summary>
    private static void DispatchQueuedEvents(DispatchContext context)
    {
        while (context.Queue.Count > 0)
        {
            var pending = context.Queue.Dequeue();
            pending.Bus.Dispatch(pending.Event);
        }
    }

    /// <summary>
    /// Carries the bus with the event because the queue is per thread and may hold events for
    /// several buses.
    /// </summary>
    private readonly struct PendingEvent
    {
        public PendingEvent(ContentEventBus bus, object contentEvent)
        {
            Bus = bus;
            Event = contentEvent;
        }

        public ContentEventBus Bus { get; }
        public object Event { get; }
    }

    private void Dispatch(object contentEvent)
    {
        Subscription[] handlers;
        // Matching subscribers are snapshotted under the lock so handlers can subscribe or
        // unsubscribe during dispatch; a subscription added now sees only later events.
        lock (_sync)
        {
            //registration order within each phase; IsAssignableFrom lets a base-type subscription see a
            //derived event, and a type never assigned to one returns no subscribers
            handlers = _subscriptions
                .Where(x => !x.IsDisposed && x.EventType.IsAssignableFrom(contentEvent.GetType()))
                .OrderBy(x => x.Id)
                .ToArray();
        }

        foreach (var phase in Phases)
        foreach (var subscription in handlers)
        {
            // Rechecked because a handler earlier in this dispatch may have disposed a snapshotted
            // subscription.
            if (subscription.Phase != phase || subscription.IsDisposed)
                continue;

            if (phase == ContentEventPhase.Projection)
            {
                //a projection handler's failure propagates to the publisher
                subscription.Handler(contentEvent);
                continue;
            }

            try
            {
                subscription.Handler(contentEvent);
            }
            catch (Exception exception)
            {
                //an invalidation or notification handler's failure is logged and never rethrown, so one
                //handler failure does not skip the others
                Log(
                    "Content event subscriber " + subscription.HandlerDescription +
                    " failed in " + phase + " handling " +
                    contentEvent.GetType().FullName + ".", exception);
            }
        }
    }

    private void Unsubscribe(Subscription subscription)
    {
        lock (_sync)
            _subscriptions.Remove(subscription);
    }

    private sealed class Subscription : IDisposable
    {
        /// <summary>
        /// Volatile so a Dispose on one thread is seen by the IsDisposed check of a dispatch on
        /// another.
        /// </summary>
        private volatile ContentEventBus? _owner;

        public Subscription(ContentEventBus? owner, long id, Type eventType, ContentEventPhase phase,
            Action<object> handler, string handlerDescription)
        {
            _owner = owner;
            Id = id;
            EventType = eventType;
            Phase = phase;
            Handler = handler;
            HandlerDescription = handlerDescription;
        }

        public long Id { get; }
        public Type EventType { get; }
        public ContentEventPhase Phase { get; }
        public Action<object> Handler { get; }
        public string HandlerDescription { get; }

        public bool IsDisposed => _owner == null;

        /// <summary>
        /// Disposing twice is a no-op; only the first call removes the subscription from its bus.
        /// </summary>
        public void Dispose()
        {
            var owner = _owner;
            if (owner == null)
                return;

            _owner = null;
            owner.Unsubscribe(this);
        }
    }
}
