/*
 * Holds the state of one editing session. User, item, field lock, color and revocation details
 * serialize with Json.NET, while socket and delivery plumbing is marked JsonIgnore and stays out
 * of JSON. Outgoing messages pass through a bounded channel with a cancellation source and a pump
 * task slot. Two ordinal-keyed dictionaries track messages and keys for coalescing.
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
        /// Capacity is 256 and writers wait when it is full rather than dropping messages; only one
        /// consumer reads, while many producers may write.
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
        public WebSocket Socket { get; set; }

        public User User { get; set; }

        [JsonIgnore]
        public string SitecoreUserName { get; set; }

        public ItemDescriptor Item { get; set; }

        public FieldLock FieldLock { get; set; }

        public string Color { get; set; }

        public string BrowserId { get; set; }

        [JsonIgnore]
        public bool IsRevoked { get; set; }

        public string RevokedReason { get; set; }

        public DateTime? RevokedAtUtc { get; set; }

        public DateTime? ConnectedAtUtc { get; set; }

        [JsonIgnore]
        public ConcurrentDictionary<Guid, byte> SubscribedAgents { get; } = new ConcurrentDictionary<Guid, byte>();

        [JsonIgnore]
        public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);

        [JsonIgnore]
        public Channel<OutboundEnvelope> OutboundChannel { get; } = CreateOutboundChannel();

        [JsonIgnore]
        public CancellationTokenSource OutboundCts { get; } = new CancellationTokenSource();

        [JsonIgnore]
        public Task OutboundPumpTask { get; set; }

        [JsonIgnore]
        public object OutboundMailboxSync { get; } = new object();

        [JsonIgnore]
        public long SocketGeneration { get; set; }

        [JsonIgnore]
        public DateTime? DisconnectedAtUtc { get; set; }

        [JsonIgnore]
        public DateTime? ReconnectGraceExpiresUtc { get; set; }

        /// <summary>
        /// Starts at 0 with a maximum of 1, so a waiter blocks until a signal arrives, and repeated
        /// signals collapse into one.
        /// </summary>
        [JsonIgnore]
        public SemaphoreSlim SocketAvailableSignal { get; } = new SemaphoreSlim(0, 1);

        /// <summary>
        /// False when no socket is attached, and for every state other than Open, such as
        /// Connecting or Closed.
        /// </summary>
        [JsonIgnore]
        public bool HasOpenSocket { get { return Socket != null && Socket.State == WebSocketState.Open; } }

        [JsonIgnore]
        public ConcurrentDictionary<string, OutboundEnvelope> CoalescedOutboundMessages { get; } = new ConcurrentDictionary<string, OutboundEnvelope>(StringComparer.Ordinal);

        [JsonIgnore]
        public ConcurrentDictionary<string, byte> PendingCoalesceKeys { get; } = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Releases only when the count is 0, because Release on a semaphore already at its maximum
        /// of 1 would throw.
        /// </summary>
        public void SignalSocketAvailable()
        {
            if (SocketAvailableSignal.CurrentCount == 0)
                SocketAvailableSignal.Release();
        }
    }
}
