/*
 * Holds the state of one edit session: who owns it, which page and item it is editing, its field
 * lock, when it was revoked or connected, and how its outbound messages are sent. Outbound traffic
 * goes through a bounded channel with one reader and many writers. Alongside it sit ordinal-keyed
 * maps for coalescing, a send lock and a signal with a maximum count of one that wakes a waiter
 * when a socket becomes available. Properties marked JsonIgnore are left out of Newtonsoft.Json
 * output, so SessionId, User, Item, FieldLock and Color are the ones written.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Ixrovik.Operations
{
    public class EditSession
    {
        /// <summary>
        /// The capacity is 256 messages; when the channel is full, writers wait instead of dropping
        /// messages, so a slow reader holds back every producer. SingleReader promises one
        /// consumer, so only one pump may read the channel.
        /// </summary>
        private static Channel<OutboundEnvelope> CreateOutboundChannel()
        {
            return Channel.CreateBounded<OutboundEnvelope>(new BoundedChannelOptions(256)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
        }

        public Guid SessionId { get; set; }

        [JsonIgnore]
        public IOutboundTransport ActiveTransport { get; set; }

        [JsonIgnore]
        public TransportKind? ActiveTransportKind => ActiveTransport?.Kind;

        [JsonIgnore]
        public bool HasActiveTransport
        {
            get
            {
                // The property is read once, so the null check and IsOpen test the same transport
                // even if another thread replaces ActiveTransport in between.
                var transport = ActiveTransport;
                return transport != null && transport.IsOpen;
            }
        }

        [JsonIgnore]
        public bool MissedItemBroadcastWhileDisconnected { get; set; }

        /// <summary>
        /// Null unless the active transport is a WebSocketOutboundTransport.
        /// </summary>
        [JsonIgnore]
        public WebSocket Socket => (ActiveTransport as WebSocketOutboundTransport)?.Socket;

        public User User { get; set; }

        [JsonIgnore]
        public string AccountName { get; set; }

        [JsonIgnore]
        public ItemDescriptor Page { get; set; }

        public ItemDescriptor Item { get; set; }

        public FieldLock FieldLock { get; set; }

        public string Color { get; set; }

        [JsonIgnore]
        public string BrowserId { get; set; }

        [JsonIgnore]
        public bool BypassBrowserOwnership { get; set; }

        [JsonIgnore]
        public bool IsRevoked { get; set; }

        [JsonIgnore]
        public string RevokedReason { get; set; }

        [JsonIgnore]
        public DateTime? RevokedAtUtc { get; set; }

        [JsonIgnore]
        public DateTime? ConnectedAtUtc { get; set; }

        [JsonIgnore]
        public DateTime? LastTouchUtc { get; set; }

        [JsonIgnore]
        public string LastRegisteredPageTopic { get; set; }

        [JsonIgnore]
        public string LastBroadcastItemKey { get; set; }

        [JsonIgnore]
        public string LastBroadcastUserName { get; set; }

        [JsonIgnore]
        public Task OutboundPumpTask { get; set; }

        [JsonIgnore]
        public long SocketGeneration { get; set; }

        [JsonIgnore]
        public DateTime? DisconnectedAtUtc { get; set; }

        [JsonIgnore]
        public DateTime? ReconnectGraceExpiresUtc { get; set; }

        [JsonIgnore]
        public bool HasOpenSocket
        {
            get
            {
                // Unlike HasActiveTransport, any other transport kind gives false here.
                var transport = ActiveTransport as WebSocketOutboundTransport;
                return transport != null && transport.IsOpen;
            }
        }

        /// <summary>
        /// It releases only when the count is zero, because the semaphore's maximum is one; several
        /// signals raised before a wait merge into one wake-up.
        /// </summary>
        public void SignalSocketAvailable()
        {
            if (SocketAvailableSignal.CurrentCount == 0)
            {
                SocketAvailableSignal.Release();
            }
        }

        /// <summary>
        /// A session is due for the sweep when it is revoked, or when it has
        /// connected (or its connect window has passed) and any reconnect grace
        /// has run out, and it has no active transport.
        /// </summary>
        public bool IsDueForSweep(DateTime nowUtc, TimeSpan connectWindow)
        {
            bool due;
            if (IsRevoked)
            {
                due = true;
            }
            else if (ConnectedAtUtc.HasValue || CreatedAtUtc.Add(connectWindow) <= nowUtc)
            {
                // With no grace expiry set, the session is due at once; an expiry equal to nowUtc
                // counts as passed.
                due = !ReconnectGraceExpiresUtc.HasValue || ReconnectGraceExpiresUtc.Value <= nowUtc;
            }
            else
            {
                due = false;
            }

            if (!due)
            {
                return false;
            }

            // A full fence keeps the transport read below from moving ahead of the reads above;
            // even a revoked session is left alone while its transport is open.
            Interlocked.MemoryBarrier();
            return !HasActiveTransport;
        }

        /// <summary>
        /// Rule names are compared ignoring case, so names that differ only in case share one
        /// entry.
        /// </summary>
        [JsonIgnore]
        public ConcurrentDictionary<string, string> ActivePersonalizationRules { get; } = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set when the session is built; IsDueForSweep measures the connect window from this time.
        /// </summary>
        [JsonIgnore]
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

        [JsonIgnore]
        public ConcurrentDictionary<Guid, byte> SubscribedAgents { get; } = new ConcurrentDictionary<Guid, byte>();

        /// <summary>
        /// A count of one with a maximum of one makes this an async mutex with a single holder.
        /// </summary>
        [JsonIgnore]
        public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);

        [JsonIgnore]
        public Channel<OutboundEnvelope> OutboundChannel { get; } = CreateOutboundChannel();

        [JsonIgnore]
        public CancellationTokenSource OutboundCts { get; } = new CancellationTokenSource();

        [JsonIgnore]
        public object OutboundMailboxSync { get; } = new object();

        /// <summary>
        /// Starts at zero, so a waiter blocks until SignalSocketAvailable releases it.
        /// </summary>
        [JsonIgnore]
        public SemaphoreSlim SocketAvailableSignal { get; } = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Keys are compared ordinally, so coalesce keys that differ only in case stay apart.
        /// </summary>
        [JsonIgnore]
        public ConcurrentDictionary<string, OutboundEnvelope> CoalescedOutboundMessages { get; } = new ConcurrentDictionary<string, OutboundEnvelope>(StringComparer.Ordinal);

        [JsonIgnore]
        public ConcurrentDictionary<string, byte> PendingCoalesceKeys { get; } = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Passes the session to the AmbientScope constructor and adds nothing else.
    /// </summary>
    public class EditSessionContextSwitcher : AmbientScope<EditSession, EditSessionContextSwitcher>
    {
        public EditSessionContextSwitcher(EditSession session)
            : base(session)
        {
        }
    }
}
